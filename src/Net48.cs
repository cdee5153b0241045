namespace DCAMair
{
    /// <summary>
    /// On .NET Framework 4.8 the build does not generate this class, so its Initialize does by hand
    /// what the generated one does there.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>
    /// .NET Framework 4.8's KeyValuePair has no Deconstruct, which "var (key, value) = pair" needs.
    /// </summary>
    internal static class KeyValuePairExtensions
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
