using System;
using ExprParser;

namespace KCDData
{
  public class KCDData
  {
    /// <summary>
    /// The "kcd_pack" resource is read once, before the first lookup.
    /// </summary>
    static KCDData()
    {
      // Runs once before the first use of the class. If Load throws, later uses of KCDData fail
      // with TypeInitializationException.
      KCDData_implementation______.KCDData_implementation______.Load();
    }
    
    /// <summary>
    /// Returns the Windows virtual-key code of a single character (a letter in either case, a digit
    /// or a punctuation key, from lang_spec_keys) or of a key name in any case (from named_keys).
    /// </summary>
    public static byte GetKeyCode(string name)
    {
      // A null name throws. A one-character name missing from lang_spec_keys falls through to
      // named_keys. The first match wins.
      if (name.Length == 1)
      foreach (var key in KCDData_implementation______.KCDData_implementation______.lang_spec_keys)
      if (key.Item1 == char.ToUpper(name[0]))
      return key.Item2;
      foreach (var key in KCDData_implementation______.KCDData_implementation______.named_keys)
      if (key.Item1.ToLower() == name.ToLower())
      return key.Item2;
      throw new UndefinedKeyNameException(null, name);
    }
  }
}
