/*
 * Fills two static lookup lists from the embedded "kcd_pack" resource: characters paired with a
 * byte code, and names paired with a byte code. Load only appends, so Reload clears both lists
 * first to avoid duplicates.
 */
using System;
using System.Collections.Generic;
using PABCSystem;
using ExprParser;
using StmParser;
using System.IO;
using System.Windows.Forms;
using System.Timers;

namespace KCDData_implementation______
{
  [DataPackAttribute]
  public class KCDData_implementation______
  {
    public static List<Tuple<char,byte>> lang_spec_keys = new List<Tuple<char,byte>>();
    public static List<Tuple<string,byte>> named_keys = new List<Tuple<string,byte>>();
    public static void Load()
    {
      // The pack holds an Int32 count and that many char/byte pairs, then a second Int32 count of
      // string/byte pairs, with strings in BinaryReader's length-prefixed form.
      using var br = new BinaryReader(PABCSystem.PABCSystem.GetResourceStream("kcd_pack"));
      var langCount = br.ReadInt32();
      for(var i = 1; i <= langCount; i++)
      PABCSystem_implementation______.PABCSystem_implementation______.atv(lang_spec_keys,Tuple.Create(br.ReadChar(),br.ReadByte()));
      var namedCount = br.ReadInt32();
      for(var i = 1; i <= namedCount; i++)
      PABCSystem_implementation______.PABCSystem_implementation______.atv(named_keys,Tuple.Create(br.ReadString(),br.ReadByte()));
    }
    
    /// <summary>
    /// Clears both lists and reads the pack again.
    /// </summary>
    public static void Reload()
    {
      lang_spec_keys.Clear();
      named_keys.Clear();
      Load();
    }
  }
  public class DataPackAttribute: Attribute
  {
    public DataPackAttribute() {}
  }
}
