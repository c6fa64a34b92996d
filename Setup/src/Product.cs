/// <summary>
/// Fixed product constants: Program.cs embeds Id in its single-instance mutex name and uses Name as
/// the caption of its preparation-error message box.
/// </summary>
internal static class Product
{
    public const string Version = "1.78.67";
    /// <summary>
    /// Changing this changes the mutex name, so instances of builds with different Ids do not block
    /// each other.
    /// </summary>
    public const string Id = "c7ca9dd7-ebdd-59d0-8453-53ba2a2f2ef7";
    public const string Name = "Work Bot";
    public const long Bytes = 871280350L;
    /// <summary>
    /// Each inner array pairs a backslash-separated path relative to the install root with a
    /// 64-digit uppercase hex digest; both update.cjs entries carry the same digest.
    /// </summary>
    public static readonly string[][] Hashes = new string[][] { new string[] { "Work Bot.exe", "2D98BC28387488DB2A5B6B8A95067B30E841C96C8A10A5DE6A4AED68009DC0E2" }, new string[] { "launch.cjs", "AE0F13377D4B31C75D074B9948FD0A12F55757EEB972647DE38F4192DABB68E7" }, new string[] { "update.cjs", "65AC0C241EA5A69805F20B5FDF174B48BA533D8B7960E263C43C9B2915E4C47F" }, new string[] { "release.pem", "3E21DE7B0A7C322969D4AF4D029DA8F3D6120A99E2A32A237CA83459A310E4DE" }, new string[] { "base\\Work Bot.exe", "861C2B2382BE448F68353EC511E7EF336051650446C143A36C51E16819C551F3" }, new string[] { "base\\resources\\app.asar", "671C47663BE0E32C18463654363D8D67A7C09C1D2702C62BA12AF763817C8B77" }, new string[] { "base\\resources\\bin\\WorkBotService.exe", "20F4F1EDEC4091EA307F65C773FA13A125A7EF4824EEEFCAE361463A06DC2C95" }, new string[] { "base\\resources\\bin\\workbot-node\\node.exe", "33B1BC1A8ACA11FD5A4F2699E51019C63C0AF30CF437701D07AF69BE7706771B" }, new string[] { "base\\resources\\update.cjs", "65AC0C241EA5A69805F20B5FDF174B48BA533D8B7960E263C43C9B2915E4C47F" }, new string[] { "base\\resources\\cleanup.cjs", "5507B8E3230760577796C67698930FF6058F194D13DAF7EC6F9483730EF46376" } };
}
