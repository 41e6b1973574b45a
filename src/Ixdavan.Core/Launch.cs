namespace Ixdavan.Core;

/// <summary>
/// Сборка аргументов запуска и проверки — чистая логика, без UI,
/// чтобы её покрывали тесты.
/// </summary>
public static class Launch
{
    /// <summary>Установлена Java-сборка или сборка Horizon.</summary>
    public static bool IsInstalled(string dir) =>
        IsJavaInstalled(dir) || Horizon.IsInstalled(dir);

    /// <summary>Файлы Java-сборки на месте.</summary>
    public static bool IsJavaInstalled(string dir) =>
        File.Exists(Path.Combine(dir, "IxdavanNeoLauncher.jar")) &&
        File.Exists(Path.Combine(dir, "authlib-injector.jar"));

    /// <summary>
    /// /server уходит в аргументы процесса — без проверки вместе с ним
    /// утекало бы что угодно, включая ещё какую-нибудь команду.
    /// </summary>
    public static bool ValidServer(string value) =>
        value.Length is > 0 and <= 255 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or ':');

    /// <summary>Аргументы запуска Java-сборки.</summary>
    public static List<string> BuildArgs(string dir, string java, Settings settings, string player,
        string token, string api, string? serverIp)
    {
        // Throws before any argument is built, so a rejected nickname never reaches the process
        // command line.
        AuthClient.CheckNickname(player);
        // The token is embedded in a single -D argument; whitespace or control characters are
        // refused, and so are an empty token and one over 512 characters.
        if (token.Length is 0 or > 512 || token.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new LauncherException("Войдите в аккаунт заново", false);
        // Only the Java build is checked here; a Horizon-only install passes IsInstalled but still
        // fails at this point.
        if (!IsJavaInstalled(dir))
            throw new LauncherException("Сборка NeoForge не установлена — нажмите «Проверить файлы»", false);

        var args = new List<string>();
        // JVM options must precede -jar, otherwise they would be passed to the jar as program
        // arguments.
        args.Add("-Xss2m");
        args.Add("-Dixdavan.launcher=true");
        args.Add($"-Dixdavan.token={token}");
        args.Add($"-Dixdavan.authlibInjectorApiUrl={api}");
        args.Add($"-Dixdavan.authlibInjectorJar={Path.Combine(dir, "authlib-injector.jar")}");
        args.AddRange(new[] {
            "-jar", "IxdavanNeoLauncher.jar",
            "--username", player,
            "--java", java,
            "--min-memory", settings.MinMemoryMb.ToString(),
            "--max-memory", settings.MaxMemoryMb.ToString(),
            "--width", settings.Width.ToString(),
            "--height", settings.Height.ToString(),
        });
        // A null serverIp launches without --server; a non-null value is validated, so an empty
        // string throws instead.
        if (serverIp != null)
        {
            if (!ValidServer(serverIp))
                throw new LauncherException("Некорректный адрес сервера", false);
            args.Add("--server");
            args.Add(serverIp);
        }
        return args;
    }
}
