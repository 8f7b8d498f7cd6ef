/*
 * Accessor for Resources/Strings.resx (the Arabic labels of the legal-case enums), written in the
 * form Visual Studio's resource generator produces: a lazily created ResourceManager over the
 * embedded "IxreNor.Resources.Strings" resources and an overridable Culture.
 */
#nullable enable
using System.Globalization;
using System.Resources;

namespace IxreNor.Resources
{
    /// <summary>Strongly typed access to Strings.resx.</summary>
    internal class Strings
    {
        private static ResourceManager? resourceMan;
        private static CultureInfo? resourceCulture;

        /// <summary>The resource manager over the embedded Strings resources.</summary>
        internal static ResourceManager ResourceManager
            => resourceMan ??= new ResourceManager("IxreNor.Resources.Strings", typeof(Strings).Assembly);

        /// <summary>The culture used by lookups made through this class (null: the current UI culture).</summary>
        internal static CultureInfo? Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }
    }
}
