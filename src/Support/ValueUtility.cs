namespace TrackIt.Utility.Common
{
    /// <summary>
    /// String value checks, callable as plain static methods or as string extensions.
    /// </summary>
    public static class ValueUtility
    {
        public static bool IsEmptyOrNullString(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotEmptyOrNullString(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
