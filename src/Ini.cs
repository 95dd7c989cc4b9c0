using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


/// <summary>
/// Classe de leitura, escrita e manipulação de arquivos .INI
/// </summary>
public class Ini
{
   // contains the ini file
   /// <summary>
   /// Nome ou caminho completo do arquivo
   /// </summary>
   string file;
   // dictionary object to store the data in memory
   Dictionary<string, Dictionary<string, string>> ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);

   /// <summary>
   /// Carrega o conteúdo do arquivo .INI
   /// </summary>
   /// <param name="file">Nome ou caminho completo do arquivo</param>
   public Ini(string file)
   {
      this.file = file;
      if (!File.Exists(file)) return;

      Load();
   }

   /// <summary>
   /// Carrega o conteúdo do arquivo .INI
   /// </summary>
   /// <param name="file">Nome ou caminho completo do arquivo</param>
   public Ini(string file,string content)
   {
      this.file = file;
      Load(content);
   }


   /// <summary>
   /// Carrega ou Recarrega o conteúdo a partir do arquivo ou da string passada
   /// </summary>
   /// <param name="content"></param>
   public void Load(string content = null)
   {
      if (content == null)
         content = File.ReadAllText(this.file);

      // Lines are split on "\n" only, and Trim removes any trailing '\r'. Empty pieces are
      // dropped, but idx still counts them, so the ";"+idx keys stay unique.
      var lines = content.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                         .Select((t, i) => new { idx = i, text = t.Trim() });

      Dictionary<string, string> section = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
      // Keys that come before the first [section] header go into the unnamed "" section.
      ini[""] = section;
      foreach (var l in lines)
      {
         string text = l.text;
         int idx;
         // if comment or empty line
         if (text.StartsWith(";") || String.IsNullOrWhiteSpace(text))
            section.Add(";" + l.idx, text);
         //if section
         else if (text.StartsWith("[") && text.EndsWith("]"))
         {
            section = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            // A repeated section header replaces the earlier dictionary, so the keys from the
            // earlier block are lost.
            ini[text.Substring(1, text.Length - 2)] = section;
         }
         // if key
         else
         {
            // The split is at the first '=' only, so "a=b=c" gives key "a" and value "b=c". The
            // key and value are trimmed, so "a = 1" is stored under "a" with value "1".
            idx = text.IndexOf("=");
            if (idx == -1)
               section[text] = "";
            else
               section[text.Substring(0, idx).Trim()] = text.Substring(idx + 1).Trim();
         }
      }
   }

   /// <summary>
   /// recupera um texto do arquivo .INI
   /// </summary>
   /// <param name="key">a chave reproduzida no texto</param>
   /// <returns></returns>
   public string GetValue(string key)
   {
      return GetValue(key, "", "");
   }

   /// <summary>
   /// recupera um texto do arquivo .INI a partir de uma secção 
   /// </summary>
   /// <param name="key">nome da chave referente ao texto</param>
   /// <param name="section">nome da secção </param>
   /// <returns></returns>
   public string GetValue(string key, string section)
   {
      return GetValue(key, section, "");
   }

   /// <summary>
   /// Recupera um texto do arquivo .INI a partir de uma secção recuperando um valor padrão caso não seja encontrado
   /// </summary>
   /// <param name="key">nome da chave referente ao texto</param>
   /// <param name="section">nome da secção</param>
   /// <param name="default">valor padrão caso não seja encontrado o texto desejado</param>
   /// <returns></returns>
   public string GetValue(string key, string section, string @default)
   {
      // Section and key lookups ignore case, except for sections created by WriteValue.
      if (!ini.ContainsKey(section))
         return @default;
      if (!ini[section].ContainsKey(key))
         return @default;
      return ini[section][key];
   }

   /// <summary>
   /// Grava o conteúdo atual no arquivo .INI
   /// </summary>
   public void Save()
   {
      StringBuilder newTxt = new StringBuilder();
      foreach (var section in ini.OrderBy(s => s.Key != ""))
      {
         // The unnamed section is written without a header, so its entries stay at the top of the
         // file.
         if (section.Key != "")
         {
            newTxt.AppendFormat("[{0}]", section.Key);
            newTxt.AppendLine();
         }
         foreach (var entry in section.Value)
            if (entry.Key.StartsWith(";"))
            {
               newTxt.Append(entry.Value);
               newTxt.AppendLine();
            }
            else
            {
               newTxt.AppendFormat("{0}={1}", entry.Key, entry.Value);
               newTxt.AppendLine();
            }
         // If a section does not already end in a blank line, one is added before the next section
         // starts.
         if (!endWithCRLF(newTxt))
            newTxt.AppendLine();
      }
      File.WriteAllText(file, newTxt.ToString());
   }

   /// <summary>
   /// Checa se recebeu salto de linha.
   /// </summary>
   bool endWithCRLF(StringBuilder sb)
   {
      if (sb.Length < 2)
         return false;
      if (sb.Length < 4)
         return sb[sb.Length - 2] == '\r' && sb[sb.Length - 1] == '\n';
      else
         return sb[sb.Length - 4] == '\r' && sb[sb.Length - 3] == '\n' && sb[sb.Length - 2] == '\r' && sb[sb.Length - 1] == '\n';
   }

   /// <summary>
   /// Grava um novo valor em um arquivo .ini
   /// </summary>
   /// <param name="key">chave para armazenar o valor</param>
   /// <param name="value">texto que será gravado</param>
   public void WriteValue(string key, string value)
   {
      WriteValue(key, "", value);
   }

   /// <summary>
   /// Grava um novo valor em um arquivo .ini a partir de uma secção
   /// </summary>
   /// <param name="key">chave para armazenar o valor</param>
   /// <param name="section">nome da secção no arquivo .INI</param>
   /// <param name="value">texto que será gravado</param>
   public void WriteValue(string key, string section, string value)
   {
      Dictionary<string, string> sec;
      if (!ini.ContainsKey(section))
      {
         // This inner dictionary is case-sensitive, unlike the ones created by Load.
         sec = new Dictionary<string, string>();
         ini.Add(section, sec);
      }
      else
         sec = ini[section];
      sec[key] = value;
   }

   public string[] GetKeys(string section)
   {
      if (!ini.ContainsKey(section))
         return new string[] { };
      return ini[section].Keys.ToArray();
   }

   public string[] GetSections()
   {
      // The unnamed "" section holds keys from before any header, so it is left out of the section
      // list.
      return ini.Keys.Where(t => t != "").ToArray();
   }
}
