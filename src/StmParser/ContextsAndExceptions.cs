/*
 * Records where statements and expressions come from in source files, holds a script's run-time
 * state, defines the statement that assigns an expression's value to a variable, and declares the
 * exceptions raised while compiling, loading or configuring a script. An area is either simple
 * (one file, a line range, a block) or complex (a list of sub-areas). Combining areas flattens
 * every input into simple areas and then merges touching or overlapping ones until no pair merges.
 * ExecutingContext steps through blocks via curr and next, returns through a call stack capped at
 * max_recursion, and keeps numeric and string variables in two dictionaries that SetVar keeps
 * apart. ExprStm parses "name=expr", and its optimizing passes update caller-owned sets of names
 * known to hold numbers, strings or other values.
 */
using System; using System.Linq; using System.Collections.Generic;using PABCSystem;using System.IO; using ExprParser; using System.Drawing; using System.Drawing.Imaging; namespace StmParser { public abstract class FileContextArea{public string debug_name;public abstract IList<FileContextArea>GetSubAreas();public void EnsureDebugName(){if (string.IsNullOrEmpty(debug_name)){debug_name="";}
}public FileContextArea(){EnsureDebugName();}
}public sealed class SimpleFileContextArea: FileContextArea{public string fname;public int StartLine;public int EndLine;public StmBlock Block;public int left;public ExprContextArea ExprContext;protected internal static SimpleFileContextArea[]AreaBuffer;public void EnsureFileName(){if (string.IsNullOrEmpty(fname)){fname="";}
}public override IList<FileContextArea>GetSubAreas(){return new FileContextArea[]{this};}
/// <summary>
/// A simple area's GetSubAreas returns the area itself, and ExpandToSimpleAreas calls back here for
/// any other area, so nested complex areas of any depth flatten into one sequence of simple areas.
/// </summary>
public static IEnumerable<SimpleFileContextArea>GetAllSimpleAreas(FileContextArea area){return area.GetSubAreas().SelectMany(ExpandToSimpleAreas);}
public static bool TryCombine(ref SimpleFileContextArea a1, SimpleFileContextArea a2){bool combinable=a1.fname==a2.fname&&a1.Block==a2.Block&&a1.left==0&&a2.left==0&&a1.ExprContext==null&&a2.ExprContext==null&&((a1.StartLine>=a2.StartLine-1&&a1.StartLine<=a2.EndLine+1)||(a1.EndLine>=a2.StartLine-1&&a1.EndLine<=a2.EndLine+1)||(a2.StartLine>=a1.StartLine-1&&a2.StartLine<=a1.EndLine+1));if (combinable){a1=new SimpleFileContextArea(a1.fname,PABCSystem.PABCSystem.Min(a1.StartLine,a2.StartLine),PABCSystem.PABCSystem.Max(a1.EndLine,a2.EndLine),a1.Block,0,null,string.Join("+",(new string[]{a1.debug_name,a2.debug_name}).Where(IsNonEmpty)));}
return combinable;}
/// <summary>
/// The two attributes give left a default of 0. EnsureFileName runs before fname is assigned, so a
/// null fname argument is stored as null.
/// </summary>
public SimpleFileContextArea(string fname, int start_line, int end_line, StmBlock bl, [System.Runtime.InteropServices.Optional,System.Runtime.InteropServices.DefaultParameterValue(0)]int left, ExprContextArea ExprContext, string debug_name=""){EnsureFileName();this.fname=fname;this.StartLine=start_line;this.EndLine=end_line;this.Block=bl;this.left=left;this.ExprContext=ExprContext;this.debug_name=debug_name;}
protected internal SimpleFileContextArea(){EnsureFileName();}
/// <summary>
/// A simple area is put into the static one-slot AreaBuffer and returned as a sequence over that
/// buffer. Every call resizes and overwrites the same buffer. Any other area goes back to
/// GetAllSimpleAreas.
/// </summary>
protected internal static IEnumerable<SimpleFileContextArea>ExpandToSimpleAreas(FileContextArea area){IEnumerable<SimpleFileContextArea>res;if(area is SimpleFileContextArea){System.Array.Resize(ref AreaBuffer,1);AreaBuffer[0]=area as SimpleFileContextArea;res=PABCSystem.PABCSystem.Seq(AreaBuffer);}
else
{res=GetAllSimpleAreas(area);}
return res;}
/// <summary>
/// This serves as the filter for debug-name joins. A null string passes it, because only the exact
/// empty string is rejected.
/// </summary>
protected internal static bool IsNonEmpty(string s){return s!="";}
}public sealed class ComplexFileContextArea: FileContextArea{public IList<FileContextArea>SubAreas;
/// <summary>
/// Returns the stored list itself, so changes made through the result change this area.
/// </summary>
public override IList<FileContextArea>GetSubAreas(){return SubAreas;}
/// <summary>
/// The inputs are flattened to simple areas and their debug names are cleared before merging, so
/// merged areas do not carry joined sub-names. Only the debug_name argument names the result.
/// </summary>
public static FileContextArea Combine(string debug_name,params FileContextArea[]areas){FileContextArea res;var merged=areas.SelectMany(SimpleFileContextArea.GetAllSimpleAreas).ToList();merged.ForEach(ClearDebugName);do{}
// The loop body is empty; each TryMergeOnce call merges at most one pair and shortens the list by
// one, so the loop stops after at most Count-1 merges. A single survivor is returned as the simple
// area itself, and two or more are wrapped in a new complex area.
while(TryMergeOnce(merged));if(merged.Count==1){res=merged[0];res.debug_name=debug_name;}
else
{var complex=new ComplexFileContextArea();complex.SubAreas=merged.ConvertAll<FileContextArea>(ToFileContextArea);complex.debug_name=debug_name;res=complex;}
return res;}
/// <summary>
/// The name is built from the inputs' names before the other overload clears them. Example: inputs
/// named "x", "" and "y" give "x+y".
/// </summary>
public static FileContextArea Combine(params FileContextArea[]areas){return Combine(string.Join("+",areas.Select(GetDebugName).Where(IsNotEmpty)),areas);}
public ComplexFileContextArea(){}
public static void ClearDebugName(SimpleFileContextArea area){area.debug_name="";}
/// <summary>
/// Pairs are scanned from the end of the list: i from Count-2 down, and j from Count-1 down to i+1.
/// The first combinable pair is stored at i and j is removed. Because j &gt; i, the removal does
/// not shift slot i. A list with fewer than two areas returns false at once.
/// </summary>
public static bool TryMergeOnce(List<SimpleFileContextArea>areas){bool merged=false;
for(int i=areas.Count-2;i>=0&&!merged;i--){for(int j=areas.Count-1;j>i&&!merged;j--){SimpleFileContextArea combined=areas[i];if(SimpleFileContextArea.TryCombine(ref combined,areas[j])){areas[i]=combined;areas.RemoveAt(j);merged=true;}
}
}
return merged;}
public static FileContextArea ToFileContextArea(SimpleFileContextArea area){return area;}
public static string GetDebugName(FileContextArea area){return area.debug_name;}
public static bool IsNotEmpty(string s){return s!="";}
}public sealed class ContextedExpr{internal OptExprBase expr;internal SimpleFileContextArea context;public void Reset(){}
public ContextedExpr(){Reset();}
}public abstract class FileCompilingException: Exception{public object Sender;public Dictionary<string,object>ExtraInfo;public void InitExtraInfo(){ExtraInfo=new Dictionary<string,object>();}
/// <summary>
/// string.Format renders a null Sender as an empty block name. The dictionary built from extra_info
/// replaces the empty one made by InitExtraInfo.
/// </summary>
public FileCompilingException(object Sender, string text, params KeyValuePair<string,object>[]extra_info): base(string.Format("Precompiling error in block {0}: ",Sender)+text){InitExtraInfo();this.Sender=Sender;ExtraInfo=PABCSystem.PABCSystem.Dict<string, object>(extra_info);}
/// <summary>
/// The block as the message names it: its file, relative to the main file's folder, and label.
/// </summary>
protected internal static string BlockName(StmBlock bl){return Script.GetRelativePath(bl.OwnerScript.main_path,bl.fname+bl.Label);}
protected internal FileCompilingException(){InitExtraInfo();}
}public class CannotOverrideConstException: FileCompilingException{
public CannotOverrideConstException(object Sender): base(Sender,"a constant cannot be overwritten"){}
protected internal CannotOverrideConstException(){}
}public class CannotOverrideReadonlyException: FileCompilingException{
public CannotOverrideReadonlyException(object Sender): base(Sender,"a read-only variable can only be written in the file that defines it"){}
protected internal CannotOverrideReadonlyException(){}
}public class InvalidUseOfConstDefException: FileCompilingException{
/// <summary>
/// The base receives the block's relative path and label for the message, and Sender is then
/// replaced by the block object itself. The block-taking exceptions below follow the same pattern.
/// </summary>
public InvalidUseOfConstDefException(StmBlock Sender, string vname): base(BlockName(Sender),string.Format("\"{0}\": only init_only takes a value, and it needs one",vname)){this.Sender=Sender;}
protected internal InvalidUseOfConstDefException(){}
}public class ConflictingVarTypesException: FileCompilingException{
public ConflictingVarTypesException(object Sender): base(Sender,"a variable cannot be defined as a number and as a string"){}
protected internal ConflictingVarTypesException(){}
}public class VarDefOtherTException: FileCompilingException{
public VarDefOtherTException(object Sender): base(Sender,"the variable is defined with another type"){}
protected internal VarDefOtherTException(){}
}public class InvalidVarTypeException: FileCompilingException{
public InvalidVarTypeException(StmBlock Sender, string tname): base(BlockName(Sender),string.Format("unknown variable type \"{0}\"",tname)){this.Sender=Sender;}
protected internal InvalidVarTypeException(){}
}public class InvalidVarAccessTypeException: FileCompilingException{
public InvalidVarAccessTypeException(StmBlock Sender, string aname): base(BlockName(Sender),string.Format("unknown variable access type \"{0}\"",aname)){this.Sender=Sender;}
protected internal InvalidVarAccessTypeException(){}
}public class UndefinedDirectiveNameException: FileCompilingException{
public UndefinedDirectiveNameException(StmBlock Sender, string name): base(BlockName(Sender),string.Format("unknown directive \"{0}\"",name)){this.Sender=Sender;}
protected internal UndefinedDirectiveNameException(){}
}public class UndefinedOperNameException: FileCompilingException{
public UndefinedOperNameException(StmBlock Sender, string name): base(BlockName(Sender),string.Format("unknown statement \"{0}\"",name)){this.Sender=Sender;}
protected internal UndefinedOperNameException(){}
}public class RefFileNotFound: FileCompilingException{
public RefFileNotFound(object Sender, string fname): base(Sender,string.Format("file \"{0}\" not found",fname)){}
protected internal RefFileNotFound(){}
}public class InvalidLabelCharactersException: FileCompilingException{
protected internal InvalidLabelCharactersException(){}
}public class RecursionTooBig: FileCompilingException{
/// <summary>
/// Passes null to the base, so the message's block name is empty, and then stores the script as
/// Sender. ExecutingContext.Push raises this exception.
/// </summary>
public RecursionTooBig(object scr, int max_recursion): base(null,string.Format("more than {0} nested calls",max_recursion)){this.Sender=scr;}
protected internal RecursionTooBig(){}
}public class InsufficientStmParamCount: FileCompilingException{
/// <summary>
/// count and par.Length both include the statement name in par[0], so each is reduced by one.
/// Example: count 3 with par ["move","10"] gives "needs 2 parameters, got 1". par must hold at
/// least one element.
/// </summary>
public InsufficientStmParamCount(Script scr, int count, string[]par): base(null,string.Format("\"{0}\" needs {1} parameters, got {2}",par[0],count-1,par.Length-1)){this.Sender=scr;}
protected internal InsufficientStmParamCount(){}
}public class InvalidSleepLengthException: FileCompilingException{
public InvalidSleepLengthException(Script scr, int ms): base(null,string.Format("sleep length {0} is negative",ms)){this.Sender=scr;}
protected internal InvalidSleepLengthException(){}
}public class InvalidKeyCodeException: FileCompilingException{
public InvalidKeyCodeException(Script scr, int code): base(null,string.Format("key code {0} is not in 1..254",code)){this.Sender=scr;}
protected internal InvalidKeyCodeException(){}
}public class InvalidMouseKeyCodeException: FileCompilingException{
/// <summary>
/// The allowed codes are exactly 1, 2 and 4, as the message names them.
/// </summary>
public InvalidMouseKeyCodeException(Script scr, int code): base(null,string.Format("mouse button {0} is not 1, 2 or 4",code)){this.Sender=scr;}
protected internal InvalidMouseKeyCodeException(){}
}public class InvalidCompNameException: FileCompilingException{
public InvalidCompNameException(Script scr, string name): base(null,string.Format("unknown comparison \"{0}\"",name)){this.Sender=scr;}
protected internal InvalidCompNameException(){}
}public class InvalidUseStartPosException: FileCompilingException{
public InvalidUseStartPosException(Script scr): base(null,"!StartPos is only allowed once, first in a labelled block"){this.Sender=scr;}
protected internal InvalidUseStartPosException(){}
}public class ConstExprExpectedException: FileCompilingException{
public ConstExprExpectedException(StmBlock Sender, string text): base(BlockName(Sender),string.Format("\"{0}\" is not a constant value",text)){this.Sender=Sender;}
protected internal ConstExprExpectedException(){}
}public class DuplicateLabelNameException: FileCompilingException{
public DuplicateLabelNameException(object Sender, string lbl): base(Sender,string.Format("label \"{0}\" is defined twice",lbl)){}
protected internal DuplicateLabelNameException(){}
}public class EntryPointNotFoundException: FileCompilingException{
public EntryPointNotFoundException(object Sender): base(Sender,"entry point not found"){}
protected internal EntryPointNotFoundException(){}
}public class CanOnlyStartFromStartPosException: FileCompilingException{
public CanOnlyStartFromStartPosException(object Sender): base(Sender,"the script can only start at a !StartPos block"){}
protected internal CanOnlyStartFromStartPosException(){}
}public class LabelNotFoundException: FileCompilingException{
public LabelNotFoundException(object Sender, string lbl): base(Sender,string.Format("label \"{0}\" not found",lbl)){}
protected internal LabelNotFoundException(){}
}public class BlockTooBigException: FileCompilingException{
public BlockTooBigException(object Sender, string bname, int count, int max): base(Sender,string.Format("block \"{0}\" has {1} statements, more than {2}",bname,count,max)){}
protected internal BlockTooBigException(){}
}public class OutputStreamEmptyException: InnerException{
public OutputStreamEmptyException(object Sender): base(Sender,"no output is set"){}
protected internal OutputStreamEmptyException(){}
}public class WrongConstTypeException: InnerException{
public WrongConstTypeException(object Sender): base(Sender,"a constant holds a value of an unsupported type"){}
protected internal WrongConstTypeException(){}
}public class InvalidStmBlIdException: LoadException{
/// <summary>
/// The message prints the valid range as 0..count-1. Example: id 7 with count 5 prints "0..4".
/// </summary>
public InvalidStmBlIdException(int id, int count): base(string.Format("block id {0} is not in 0..{1}",id,count-1)){}
protected internal InvalidStmBlIdException(){}
}public class InvalidComprTException: LoadException{
public InvalidComprTException(byte code): base(string.Format("unknown comparison code {0}",code)){}
protected internal InvalidComprTException(){}
}public class InvalidInpTException: LoadException{
public InvalidInpTException(byte code): base(string.Format("unknown input code {0}",code)){}
protected internal InvalidInpTException(){}
}public class InvalidBlRefTException: LoadException{
public InvalidBlRefTException(byte code): base(string.Format("unknown block reference code {0}",code)){}
protected internal InvalidBlRefTException(){}
}public class InvalidStmTException: LoadException{
public InvalidStmTException(byte code): base(string.Format("unknown statement kind {0}",code)){}
protected internal InvalidStmTException(){}
}public class InvalidOperTException: LoadException{
/// <summary>
/// Statement codes are identified by a group byte and a code byte, and both appear in the message.
/// </summary>
public InvalidOperTException(byte group, byte code): base(string.Format("unknown statement code ({0},{1})",group,code)){}
protected internal InvalidOperTException(){}
}public class InvalidDrctTException: LoadException{
public InvalidDrctTException(byte group, byte code): base(string.Format("unknown directive code ({0},{1})",group,code)){}
protected internal InvalidDrctTException(){}
}public class InvalidSngDefValTException: LoadException{
protected internal InvalidSngDefValTException(){}
}public class InvalidSngDefAccessTException: LoadException{
protected internal InvalidSngDefAccessTException(){}
}public class CannotLoadAddSerializedScript: LoadException{
/// <summary>
/// Sender is accepted but not forwarded, because this base takes only the message text.
/// </summary>
public CannotLoadAddSerializedScript(object Sender): base("a serialized script cannot be added as a library"){}
protected internal CannotLoadAddSerializedScript(){}
}public abstract class WrongSettingsException: Exception{public StmBlock Sender;public Dictionary<string,object>ExtraInfo;public void InitWrongSettings(){ExtraInfo=new Dictionary<string,object>();}
/// <summary>
/// The message always includes Sender's text, but the Sender field keeps the value only when it is
/// a StmBlock; otherwise the field is null.
/// </summary>
public WrongSettingsException(object Sender, string text, params KeyValuePair<string,object>[]extra_info): base(string.Format("Precompiling error in block {0}: ",Sender)+text){InitWrongSettings();this.Sender=Sender as StmBlock;ExtraInfo=PABCSystem.PABCSystem.Dict<string, object>(extra_info);}
protected internal WrongSettingsException(){InitWrongSettings();}
}public class CannotSerializeInExecModeException: WrongSettingsException{
public CannotSerializeInExecModeException(object Sender): base(Sender,"only a script compiled in lib mode can be saved as a library"){}
protected internal CannotSerializeInExecModeException(){}
}public class CannotExecInLibModeException: WrongSettingsException{
public CannotExecInLibModeException(object Sender): base(Sender,"a script compiled in lib mode cannot be executed"){}
protected internal CannotExecInLibModeException(){}
}public sealed class SuppressedIOData{public double mX;public double mY;public byte[]ks;public void InitBuffer(){ks=new byte[256];}
public SuppressedIOData(){InitBuffer();}
/// <summary>
/// A key or button goes down: the pressed bit is set and the toggle bit flips. Up clears the pressed bit.
/// </summary>
public void Down(byte k){ks[k]=(byte)(128|~ks[k]&1);}
/// <summary>
/// Bit 7 is the pressed bit and bit 0 is the toggle bit. Example: starting from 0, Down gives 128|1
/// = 129, Up gives 129&amp;127 = 1, the next Down gives 128|0 = 128, and Up gives 0.
/// </summary>
public void Up(byte k){ks[k]=(byte)(ks[k]&127);}
}public sealed class ExecutingContext{public Script OwnerScript;public StmBlock curr;public StmBlock next;public Dictionary<string,double>NumericVars;public Dictionary<string,string>StringVars;public Stack<StmBlock>CallStack;public int max_recursion;public void InitVariables(){NumericVars=new Dictionary<string,double>();StringVars=new Dictionary<string,string>();CallStack=new Stack<StmBlock>();}
/// <summary>
/// The cap is checked before the push, so the stack never holds more than max_recursion blocks.
/// With max_recursion 0, every push throws.
/// </summary>
public void Push(StmBlock bl){if (CallStack.Count>=max_recursion){throw new RecursionTooBig(OwnerScript, max_recursion);}
CallStack.Push(bl);}
/// <summary>
/// On an empty stack, returns false and sets bl to null.
/// </summary>
public bool Pop(ref StmBlock bl){bool found=CallStack.Count>0;if (found){bl=CallStack.Pop();}
else
{bl=null;}
return found;}
/// <summary>
/// Constants can never be written. A double written to a name declared as a string is stored as
/// text. A string written to a name declared as a number throws. Any other value, null included,
/// removes the name from both dictionaries. Example: with "s" declared as a string, SetVar("s",
/// 2.0) stores ObjToStr(2.0) in StringVars.
/// </summary>
public void SetVar(string vname, object val){if (OwnerScript.SngDefConsts.ContainsKey(vname)){throw new CannotOverrideConstException(null);}
if (val is double){if (OwnerScript.SngDefStrs.ContainsKey(vname)){NumericVars.Remove(vname);StringVars[vname]=StmBase.ObjToStr(val);}
else
{StringVars.Remove(vname);NumericVars[vname]=(double)val;}
}
else if (val is string){if (OwnerScript.SngDefNums.ContainsKey(vname)){throw new VarDefOtherTException(null);}
NumericVars.Remove(vname);StringVars[vname]=(string)val;}
else
{NumericVars.Remove(vname);StringVars.Remove(vname);}
}
/// <summary>
/// curr.next is copied before Execute, and curr is then taken from the field, so a block that
/// assigns next during Execute redirects control. When curr is null, a block is popped but runs
/// only on the next call. The result is false only when curr is null and the stack is empty.
/// </summary>
public bool ExecuteNext(){bool res;if (curr==null){res=Pop(ref curr);}
else
{next=curr.next;curr.Execute(this);curr=next;res=true;}
return res;}
/// <summary>
/// Execution starts at entry_point with empty variables and an empty call stack.
/// </summary>
public ExecutingContext(Script scr, StmBlock entry_point, int max_recursion){InitVariables();this.OwnerScript=scr;curr=entry_point;this.max_recursion=max_recursion;}
protected internal ExecutingContext(){InitVariables();}
}public class VariableUseFilter{public string VarName;public void EnsureVarName(){if (string.IsNullOrEmpty(VarName)){VarName="";}
}public VariableUseFilter(string _vn){EnsureVarName();VarName=_vn;}
	public bool UsesVariable(OptExprWrapper oe){return oe.DoesUseVar(VarName);}protected internal VariableUseFilter(){EnsureVarName();}
}public sealed class ExprStm: StmBase{public string vname;public OptExprWrapper ExprWrapper;public void InitVarName(){if (string.IsNullOrEmpty(vname)){vname="";}
}
	/// <summary>
	/// Writes through SetVar, so the declared-type and constant rules apply to every assignment.
	/// </summary>
	internal void Calc(ExecutingContext ec){ec.SetVar(vname, ExprWrapper.Calc(ec.NumericVars, ec.StringVars));}
/// <summary>
/// SmartSplit is called with "=" and 2. The first part becomes the variable name and the second is
/// parsed as the expression, so the split must yield at least two parts.
/// </summary>
public ExprStm(StmBlock bl, string text){InitVarName();Block=bl;OwnerScript=bl.OwnerScript;var parts=ExprParser_implementation______.ExprParser_implementation______.SmartSplit(text,"=",2);vname=parts[0];ExprWrapper=OptExprWrapper.FromExpr(Expr.FromString(parts[1]),null);}
public ExprStm(string vname, OptExprWrapper e, StmBlock bl, Script scr){InitVarName();this.vname=vname;this.ExprWrapper=e;this.Block=bl;this.OwnerScript=scr;}
	/// <summary>
	/// Matches only another ExprStm with the same target name and an equal expression.
	/// </summary>
	public override bool IsSame(StmBase stm){ExprStm other=stm as ExprStm;if (other==null){return false;}
return vname==other.vname&&ExprWrapper.IsSame(other.ExprWrapper);}
/// <summary>
/// The statement is reused when the wrapper is the same reference and rebuilt otherwise. If nvn is
/// given, svn must be given too. The target is then moved into the set that matches the result
/// type: numeric to nvn, string to svn, and anything else to ovn when ovn is non-null.
/// </summary>
public StmBase Simplify(OptExprWrapper ne, HashSet<string>nvn, HashSet<string>svn, HashSet<string>ovn){StmBase res;if (ExprWrapper==ne){res=this;}
else
{res=new ExprStm(vname, ne, Block, OwnerScript);}
if (nvn==null){}
else
{OptExprBase main=ne.GetMain();if (main is OptNExprBase){nvn.Add(vname);svn.Remove(vname);if (ovn!=null){ovn.Remove(vname);}
}
else if (main is OptSExprBase){nvn.Remove(vname);svn.Add(vname);if (ovn!=null){ovn.Remove(vname);}
}
else
{nvn.Remove(vname);svn.Remove(vname);if (ovn!=null){ovn.Add(vname);}
}
}
return res;}
/// <summary>
/// For a name declared as numeric, a string expression throws, and an expression of other type is
/// wrapped so that it throws VarDefOtherTException if it is not a number. For a name declared as a
/// string, any non-string expression is converted to a string expression.
/// </summary>
public override void CheckSngDef(){OwnerScript.CheckCanOverride(vname, Block.fname);OptExprBase main=ExprWrapper.GetMain();if (OwnerScript.SngDefNums.ContainsKey(vname)){if (main is OptSExprBase){throw new VarDefOtherTException(null);}
else if (main is OptOExprBase){ExprWrapper.SetMain(OptExprBase.AsDefinitelyNumExpr(ExprWrapper.GetMain(),()=>{throw new VarDefOtherTException(null);}
));}
}
else if (OwnerScript.SngDefStrs.ContainsKey(vname)){if (!(main is OptSExprBase)){ExprWrapper.SetMain(OptExprBase.AsStrExpr(ExprWrapper.GetMain()));}
}
}
/// <summary>
/// ovn is null here, so this pass never records names of other type. FinalOptimize passes ovn
/// through.
/// </summary>
public override StmBase Optimize(IEnumerable<StmBlock>prev_bls, HashSet<string>nvn, HashSet<string>svn){return Simplify(ExprWrapper.Optimize(nvn, svn), nvn, svn, null);}
public override StmBase FinalOptimize(IEnumerable<StmBlock>prev_bls, HashSet<string>nvn, HashSet<string>svn, HashSet<string>ovn){return Simplify(ExprWrapper.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);}
/// <summary>
/// Passing null sets means a variable substitution leaves type tracking unchanged.
/// </summary>
public override StmBase ReplaceVar(string vname, OptExprBase oe, string[]envn, string[]esvn, string[]eovn){return Simplify(ExprWrapper.ReplaceVar(vname, oe, envn, esvn, eovn), null, null, null);}
public override IEnumerable<OptExprWrapper>GetAllExprs(){return new OptExprWrapper[]{ExprWrapper};}
public override bool DoesRewriteVar(string vn){return vname==vn;}
/// <summary>
/// Writes kind byte 0, then the name, then the expression. Load reads only the name and expression,
/// so its caller must already have consumed the kind byte.
/// </summary>
public override void Save(BinaryWriter bw){bw.Write((byte)0);bw.Write(vname);ExprWrapper.Save(bw);}
/// <summary>
/// The loaded statement has no Block or OwnerScript set.
/// </summary>
public static ExprStm Load(BinaryReader br, StmBlock[]bls){ExprStm res=new ExprStm();res.vname=br.ReadString();res.ExprWrapper=OptExprWrapper.Load(br);return res;}
public override IEnumerable<Action<ExecutingContext>>GetCalc(){return new Action<ExecutingContext>[]{Calc};}
/// <summary>
/// Prints "name=expr" and then the type comments that AddVarTypesComments adds for the expression.
/// </summary>
public override string ToString(){System.Text.StringBuilder sb=new System.Text.StringBuilder();sb.Append(vname);sb.Append("=");sb.Append(ExprWrapper);AddVarTypesComments(sb,new OptExprWrapper[]{ExprWrapper});return sb.ToString();}
protected internal ExprStm(){InitVarName();}
internal void ThrowConflictingDef(){throw new VarDefOtherTException(null);}
}}
