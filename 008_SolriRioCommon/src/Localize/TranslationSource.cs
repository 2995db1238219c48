/*
 * Supplies localized strings for the culture held in CurrentCulture from a static list of resource
 * managers, reached through the single static Instance. Lookups and the supported-culture list
 * both read the list that SetResourceManagers replaces, so managers should be set before the first
 * lookup. Assigning a different CultureInfo object raises CultureChanged so listeners can refresh
 * their text.
 */
using System.Collections.Generic;
using System.Drawing.Text;
using System.Globalization;
using System.Resources;

namespace SolriRio.Common.Localize
{
    public class TranslationSource
    {
        private IReadOnlyList<CultureInfo> _supportedCultures = null;
        private CultureInfo _currentCulture;
        public static TranslationSource Instance { get; } = new TranslationSource();
        public event System.EventHandler CultureChanged;
        private static List<ResourceManager> _resourceManagers = new List<ResourceManager>();
        private readonly System.Threading.Lock _supportedCulturesLockObj = new System.Threading.Lock();

        protected TranslationSource()
        { }

        public string this[string key]
        {
            get
            {
                // Walks the managers from last to first, so a later manager overrides an earlier
                // one for the same key; if no manager has the key, the result is an empty string,
                // not null.
                for (var i = _resourceManagers.Count - 1; i >= 0; --i)
                {
                    var s = _resourceManagers[i].GetString(key, CurrentCulture);

                    if (s is not null)
                        return s;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns a formatted string of the value with the associated key from
        /// the resource file that best matches the current UI culture.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public string Format(string key, params object[] args)
        {
            // A missing key yields an empty format string, so the result is empty whatever
            // arguments are passed.
            return string.Format(this[key], args);
        }

        public CultureInfo CurrentCulture
        {
            get { return _currentCulture; }
            set
            {
                // Compares by reference, so a new CultureInfo instance for the same culture name
                // still counts as a change and fires the event.
                if (!object.ReferenceEquals(_currentCulture, value))
                {
                    _currentCulture = value;
                    CultureChanged?.Invoke(this, System.EventArgs.Empty);
                }
            }
        }

        public IReadOnlyList<CultureInfo> SupportedCultures
        {
            get
            {
                using (this._supportedCulturesLockObj.EnterScope())
                {
                    // Built once under the lock and cached; later calls return the same list.
                    if (_supportedCultures == null)
                    {
                        List<CultureInfo> resultCultures = new List<CultureInfo>();
                        foreach (var item in CultureInfo.GetCultures(CultureTypes.AllCultures))
                        {
                            try
                            {
                                foreach (ResourceManager resourceSet in _resourceManagers)
                                {
                                    // A culture is kept when any manager has a resource set for
                                    // exactly that culture (parents are not tried), its name is
                                    // not empty as for the invariant culture, and it is not
                                    // already listed.
                                    if (resourceSet.GetResourceSet(item, true, false) != null &&
                                        !string.IsNullOrEmpty(item.Name) &&
                                        !resultCultures.Contains(item))
                                        resultCultures.Add(item);
                                }
                            }
                            catch (CultureNotFoundException)
                            {
                                // Cultures whose lookup raises CultureNotFoundException are
                                // skipped.
                                continue;
                            }
                        }
                        this._supportedCultures = resultCultures;
                    }
                    return this._supportedCultures;
                }
            }
        }

        /// <summary>
        /// Set resource managers
        /// </summary>
        public static void SetResourceManagers(List<ResourceManager> resourceManagers)
        {
            _resourceManagers = resourceManagers;
        }
    }
}
