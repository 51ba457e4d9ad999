namespace TrackIt.Framework.ErrorHandling
{
    /// <summary>
    /// Codes of the product's errors, carried by BaseException.
    /// </summary>
    public enum ErrorCode
    {
    }
}
