/*
 * A plain data holder for one translatable text of a drawing, pairing its original and translated
 * text; every string defaults to empty, never null.
 */
namespace EvbeVio.Models
{
    /// <summary>
    /// 图纸中的一条可翻译文本
    /// </summary>
    public class DxfTextEntry
    {
        public string Id { get; set; } = string.Empty;
        public string OriginalText { get; set; } = string.Empty;
        public string TranslatedText { get; set; } = string.Empty;
        public string TextType { get; set; } = string.Empty;
        public string EntityHandle { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
    }
}
