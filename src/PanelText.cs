/*
 * Supplies localised panel strings from embedded JSON resources loaded once per language code. A
 * PanelText resolves its language from a setting or Rhino's UI language, falls back to English,
 * and formats and parses text with that culture.
 */
using System.Text.Json;

namespace CynoVel;

internal sealed class PanelText
{
 internal static readonly string[] UiLanguages = ["auto", "ru", "en", "de", "sv", "it", "tr"];
 /// <summary>
 /// One dictionary for each listed language except "auto", plus "pl", which has strings but is not
 /// in the selectable list.
 /// </summary>
 static readonly Dictionary<string,Dictionary<string,string>> Resources = UiLanguages.Skip(1)
  .Append("pl").ToDictionary(id => id, ReadResource);

 static Dictionary<string,string> ReadResource(string id)
 {
  using var stream = typeof(PanelText).Assembly.GetManifestResourceStream("CynoVel.Ui." + id + ".json")!;
  return JsonSerializer.Deserialize<Dictionary<string,string>>(stream)!;
 }

 internal static PanelText ForPlugin()
 {
  string choice = LabPlugin.Instance?.Settings.GetString("PanelLanguage", "auto") ?? "auto";
  return new(choice);
 }

 internal System.Globalization.CultureInfo Culture { get; }
 internal string Language { get; }

 internal static System.Globalization.CultureInfo RhinoLanguageCulture()
 {
  try
  {
   var culture = System.Globalization.CultureInfo.GetCultureInfo(Rhino.UI.Localization.CurrentLanguageId);
   if (culture.Name.Length == 0) return System.Globalization.CultureInfo.GetCultureInfo("en");
   // A specific culture becomes its neutral parent, so de-DE becomes de.
   return culture.Parent.Name.Length == 0 ? culture : culture.Parent;
  }
  catch (System.Globalization.CultureNotFoundException)
  {
   return System.Globalization.CultureInfo.GetCultureInfo("en");
  }
 }

 internal PanelText(string choice)
 {
  string candidate = choice == "auto" ? RhinoLanguageCulture().TwoLetterISOLanguageName : choice;
  // Any code without a resource falls back to "en".
  Language = Resources.ContainsKey(candidate) ? candidate : "en";
  Culture = System.Globalization.CultureInfo.GetCultureInfo(Language);
 }

 internal string Get(string key, params object[] values)
 {
  // Lookup order is the chosen language, then English, then the key itself.
  var value = Resources[Language].GetValueOrDefault(key) ?? Resources["en"].GetValueOrDefault(key) ?? key;
  // Formats only when values are given, so braces in strings without arguments stay literal.
  return values.Length == 0 ? value : string.Format(Culture, value, values);
 }

 internal string Aliases(string key) =>
  string.Join(" ", Resources.Values.Select(r => r.GetValueOrDefault(key + ".alias")).Where(v => v != null));

 internal string Plural(int n, string prefix)
 {
  string category = n == 1 ? "one" : "many";
  if (Language == "ru")
  {
   // In Russian, 11–14 stay "many"; otherwise a last digit of 1 gives "one" and 2–4 gives "few".
   // For example, 21 gives one, 22 gives few and 12 gives many.
   int mod100 = n % 100;
   if (mod100 < 11 || mod100 > 14)
   {
    int mod = n % 10;
    category = mod == 1 ? "one" : mod is >= 2 and <= 4 ? "few" : "many";
   }
  }
  if (Language == "pl" && n != 1)
  {
   int mod = n % 10, mod100 = n % 100;
   // In Polish, a last digit of 2–4 gives "few" unless the number ends in 12–14, so 22 gives few
   // and 12 or 21 give many.
   if (mod is >= 2 and <= 4 && mod100 is < 12 or > 14) category = "few";
  }
  // Builds the key as prefix plus category, for example "selection.few", and formats it with n.
  return Get(prefix + "." + category, n);
 }

 internal string Count(int n) => Plural(n, "selection");

 /// <summary>
 /// Parsing uses the panel culture, so the decimal separator follows the language. The result is
 /// null when the text is unparsable, infinite or outside the inclusive range.
 /// </summary>
 internal double? Number(string text, double min, double max) =>
  double.TryParse(text, System.Globalization.NumberStyles.Float, Culture, out var value) &&
  double.IsFinite(value) && value >= min && value <= max ? value : null;
}
