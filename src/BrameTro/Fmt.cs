namespace BrameTro;

/// <summary>Размеры в русских единицах, как их показывает окно.</summary>
static class Fmt
{
    public static string Bytes(long n) => n switch
    {
        < 1024 => $"{n} Б",
        < 1024 * 1024 => $"{n / 1024.0:0.#} КБ",
        < 1024L * 1024 * 1024 => $"{n / (1024.0 * 1024):0.#} МБ",
        _ => $"{n / (1024.0 * 1024 * 1024):0.##} ГБ",
    };
}

/// <summary>Отдаёт память системе, пока лаунчер простаивает.</summary>
static class Memory
{
    public static void Trim() => GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
}
