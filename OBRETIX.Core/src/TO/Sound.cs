namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A sound alert: the rule that plays it, a built-in resource Path or a custom file, and
    /// Seconds, whose meaning depends on the rule (minutes before the start when going live,
    /// percentage of the race when racing).
    /// </summary>
    public class Sound
    {
        public bool IsActive { get; set; }
        public SoundRule Rule { get; set; }
        public bool IsCustom { get; set; }
        public string PathCustom { get; set; }
        public string Path { get; set; }
        public int Seconds { get; set; }
    }
}
