/*
 * Saves and loads objects of a type with a parameterless constructor to and from files.
 */
namespace SolriRio.Common.IO
{
    public interface IFileSerializer
    {
        bool Serialize<T>(string filePath, T serializedObject) where T : new();
        T Deserialize<T>(string filePath) where T : new();
    }
}
