/*
 * Wraps Newtonsoft.Json serialize and deserialize calls in Task.Run so callers can await them,
 * with the conversion running on the thread pool.
 */
using Newtonsoft.Json;

namespace SolriRio.Core.Helpers;

public static class Json
{
    public static async Task<T> ToObjectAsync<T>(string value)
    {
        return await Task.Run(() => JsonConvert.DeserializeObject<T>(value));
    }

    public static async Task<string> StringifyAsync(object value)
    {
        return await Task.Run(() => JsonConvert.SerializeObject(value));
    }
}
