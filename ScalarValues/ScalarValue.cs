/*
 * Holds one double in a struct, so each assignment copies it and Value stays writable.
 */
namespace ScalarValues {
    internal struct ScalarValue {
        internal double Value;

        internal ScalarValue(double value) {
            Value = value;
        }
    }
}
