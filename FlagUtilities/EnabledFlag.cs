/*
 * Wraps one mutable boolean that starts true unless the constructor is given false; IsEnabled
 * reads it and SetEnabled replaces it.
 */
namespace FlagUtilities
{
    /// <summary>
    /// Holds a single on/off flag.
    /// </summary>
    internal class EnabledFlag
    {
        private bool enabled = true;

        /// <summary>
        /// Delegates with true, matching the field's default.
        /// </summary>
        public EnabledFlag() : this(true)
        {
        }

        public EnabledFlag(bool shouldValid)
        {
            this.enabled = shouldValid;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsEnabled()
        {
            return this.enabled;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetEnabled(bool value)
        {
            this.enabled = value;
        }
    }
}
