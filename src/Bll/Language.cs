/*
 * Turns a word into its text for the current language, using the shared dictionary, and falls back
 * to the word itself.
 */
using Newtonsoft.Json.Linq;

namespace FlowVision.Bll
{
    /// <summary>
    /// 语言类
    /// </summary>
    class Language
    {
        /// <summary>
        /// 翻译
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public static string Translate(string word)
        {
            try
            {
                string lang = WebBridge.lang;
                JToken dict = WebBridge.langDict;
                // The word is replaced only when the dictionary is a JObject, holds the word, and
                // has a value under the current language key; otherwise Translate("Port") returns
                // "Port".
                if (dict is JObject obj && obj.TryGetValue(word, out JToken jToken))
                {
                    if (jToken[lang] != null)
                    {
                        word = jToken[lang].ToString();
                    }
                }
                return word;
            }
            catch (System.Exception e)
            {
                // Any exception is written to standard error and the untranslated word is
                // returned, so callers get text back instead of an exception.
                System.Console.Error.WriteLine("Error in Translate: " + e.Message);
                return word;
            }
        }
    }
}
