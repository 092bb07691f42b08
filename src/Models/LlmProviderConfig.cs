/*
 * Plain settings for one model endpoint; AppConfig keeps a list of these and picks the active one
 * by index.
 */
namespace EvbeVio.Models
{
    /// <summary>
    /// 一个 OpenAI 兼容的大模型接口配置
    /// </summary>
    public class LlmProviderConfig
    {
        public string DisplayName { get; set; } = string.Empty;
        public string BaseUrl { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
    }
}
