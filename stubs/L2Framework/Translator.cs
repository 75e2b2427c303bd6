// Stand-in for the L2 translator: words come from Translations.xml in the working folder
// (<Translations><Word Key="...">text</Word></Translations>); an unknown key is returned as it is.
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace L2.GeneralFunctionLibrary.Translator
{
    public class Translator
    {
        private static Translator _instance;
        private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

        public static Translator Instance
        {
            get { return _instance ?? (_instance = new Translator()); }
        }

        private Translator()
        {
            if (!File.Exists("Translations.xml"))
                return;
            var doc = new XmlDocument();
            doc.Load("Translations.xml");
            foreach (XmlElement word in doc.SelectNodes("/Translations/Word"))
                _words[word.GetAttribute("Key")] = word.InnerText;
        }

        public string GetWord(string key)
        {
            string word;
            return _words.TryGetValue(key, out word) ? word : key;
        }
    }
}
