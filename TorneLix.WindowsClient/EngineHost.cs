namespace TorneLix.WindowsClient {
static class EngineHost {
 /// <summary>
 /// Makes a message fit one line: control characters become spaces and the ends are trimmed.
 /// </summary>
 internal static string Sanitize(string text){if(text==null)return "";char[] characters=text.ToCharArray();for(int i=0;i<characters.Length;i++)if(char.IsControl(characters[i]))characters[i]=' ';return new string(characters).Trim();}
}
}
