using System.Text.Json;
using System.Windows;

namespace Bribenia.Helpers;

/// <summary>
/// Textos de la interfaz y de las exportaciones por clave ("L_..."), en español ("es", el
/// idioma principal) e inglés ("en"). Las tablas son archivos JSON incrustados en el
/// ensamblado (Resources/L10n/{idioma}.json). Una clave sin texto se devuelve tal cual, y
/// hay quien se apoya en eso para usar su propio texto de reserva.
/// </summary>
public static class L10n
{
    private const string MainLanguage = "es";
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = new(StringComparer.Ordinal);
    private static string _current = MainLanguage;

    /// <summary>Se dispara al cambiar <see cref="Current"/>.</summary>
    public static event Action? LanguageChanged;

    /// <summary>Idioma vigente: "es" o "en"; cualquier otro valor queda en "es".</summary>
    public static string Current
    {
        get => _current;
        set
        {
            var lang = value == "en" ? "en" : MainLanguage;
            if (lang == _current) return;
            _current = lang;
            LanguageChanged?.Invoke();
        }
    }

    public static string Get(string key) => GetIn(key, Current);

    /// <summary>Texto en el idioma pedido; un idioma distinto de "en" usa el español.</summary>
    public static string GetIn(string key, string lang)
        => Table(lang == "en" ? "en" : MainLanguage).TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// Pone los textos del idioma vigente en los recursos de la ventana (para
    /// <c>{DynamicResource L_...}</c>) y los renueva mientras la ventana siga abierta.
    /// </summary>
    public static void Attach(Window window)
    {
        void Apply()
        {
            foreach (var (key, text) in Table(Current)) window.Resources[key] = text;
        }
        Apply();
        LanguageChanged += Apply;
        window.Closed += (_, _) => LanguageChanged -= Apply;
    }

    private static IReadOnlyDictionary<string, string> Table(string lang)
    {
        lock (Tables)
        {
            if (Tables.TryGetValue(lang, out var table)) return table;
            using var stream = typeof(L10n).Assembly.GetManifestResourceStream($"Bribenia.L10n.{lang}.json");
            table = stream == null
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
            Tables[lang] = table;
            return table;
        }
    }
}
