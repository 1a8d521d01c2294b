namespace TalvoRa
{
    public static class Welcome
    {
        public static string Version() => "0.6.6";
    }
}
