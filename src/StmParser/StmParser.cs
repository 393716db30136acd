/*
 * Republishes access-mode and comparison values as constants on one class, which carries the
 * parameterless marker attribute declared below.
 */
using System;
using PABCSystem;
using ExprParser;
using StmParser;
using System.Windows.Forms;
using System.Timers;

namespace StmParser
{
  [StmMarkerAttribute]
  public class StmParser
  {
    /// <summary>
    /// Constant values are copied into callers when they compile, so callers need rebuilding if the
    /// source members change.
    /// </summary>
    public const VarAccessT none = VarAccessT.none;
    public const VarAccessT read_only = VarAccessT.read_only;
    public const VarAccessT init_only = VarAccessT.init_only;
    public const comprT Equal = comprT.Equal;
    public const comprT less = comprT.less;
    public const comprT more = comprT.more;
  }
  public class StmMarkerAttribute: Attribute
  {
    public StmMarkerAttribute() {}
  }
}
