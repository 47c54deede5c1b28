namespace MovieMaker.Communication
{
    /// <summary>
    /// The media engine's TCP ports on this machine.
    /// </summary>
    public enum EPort
    {
        /// <summary>Playback and snapshots.</summary>
        MovieMaker = 17301,

        /// <summary>Probing media files.</summary>
        Probe = 17302,

        /// <summary>Edit commands.</summary>
        iMovieMaker = 17303
    }
}
