namespace CYNOVIA.RFC2327
{
    /// <summary>
    /// The media of an "m=" line (RFC 4566 5.14; image is T.38, RFC 6466). The names are the text of the line.
    /// </summary>
    public enum MediaType
    {
        audio,
        video,
        text,
        application,
        message,
        image
    }
}
