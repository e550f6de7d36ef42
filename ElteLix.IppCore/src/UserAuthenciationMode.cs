namespace ElteLix.IppCore
 {
    // This describes how the usern and password credentials are sent
    // since user auth is optional.
    public enum UserAuthenciationMode
    {
        /// <summary>
        /// None is the default value, so an unset mode sends no credentials.
        /// </summary>
        None,
        Basic,
        UrlEmbedded
    };
}
