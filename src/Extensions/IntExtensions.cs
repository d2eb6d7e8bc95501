/*
 * Returns defaultValue when value falls outside the inclusive min..max range; a null value passes
 * through unchanged.
 */
namespace Draberia.Extensions
{
    public static class IntExtensions
    {
        public static int? LimitToRange(this int? value,  int min, int max, int? defaultValue = null)
            => value < min || value > max ? defaultValue : value;

    }
}
