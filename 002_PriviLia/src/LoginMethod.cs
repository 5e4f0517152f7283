using System.ComponentModel;

namespace PriviLia
{
    /// <summary>
    /// Enum responsible for which type of login that is being used in the app
    /// Defines the types of login that are available
    /// </summary>
    public enum LoginMethod
    {
        [Description("None")] None = 0,
        [Description("Native")] Native = 1,
        [Description("ApplicationPin")] ApplicationPin = 2,
    }
}
