/*
 * Loads a script either from text files or from precompiled binary data that starts with a
 * "!PreComp=" marker. Text is split into chains of StmBlock objects, keyed by full file path plus
 * "#label". The script also records its constants and its single-definition numeric and string
 * variables. The constructor resets state, reads the start file, checks every statement against
 * those definitions, then optimizes by inlining constants and dropping blocks no entry can reach.
 * SaveContent and LoadContent write and read the same state in the same order, so a script or
 * library can be saved and reloaded. Execute runs a context from an entry block until it reports
 * no further step.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

using MiscData;

namespace StmParser
{
	public sealed class Script
	{
		/// <summary>
		/// Full path of the start file, possibly followed by "#label"; Execute() uses it as the
		/// default entry point and SaveContent writes its file-name part.
		/// </summary>
		public string read_start_lbl_name;
		
		/// <summary>
		/// Directory of the start file; saved file paths and error messages are made relative to
		/// it.
		/// </summary>
		internal string main_path;
		/// <summary>
		/// When true, Optimize walks only from blocks marked StartPos, and Execute refuses any
		/// other entry block.
		/// </summary>
		public bool start_pos_def;
		
		public ExecParams settings;
		
		public SuppressedIOData SupprIO;
		
		public TxtBox Output;
		public Stp susp_called;
		/// <summary>
		/// Invoked, if set, after Execute's loop ends.
		/// </summary>
		public Stp stoped;
		
		internal static NumberFormatInfo NumberFormat = new NumberFormatInfo();
		
		/// <summary>
		/// One entry per file ReadFile has accepted, stored without any "#label"; Optimize sets it
		/// to null when every block reference is static, and SaveContent then loads no more files.
		/// </summary>
		public HashSet<string> LoadedFiles;
		
		/// <summary>
		/// Keyed by full file path plus label, "#" alone naming a file's first block; unlabelled
		/// continuation blocks are not keys and are reached only through next.
		/// </summary>
		public Dictionary<string, StmBlock> Blocks;
		
		/// <summary>
		/// Constants map a name to a double, string or null value; the two variable maps hold
		/// (read-only flag, defining file); AddSngDef keeps each name in at most one of the three.
		/// </summary>
		public Dictionary<string, object> SngDefConsts;
		public Dictionary<string, Tuple<bool, string>> SngDefNums;
		public Dictionary<string, Tuple<bool, string>> SngDefStrs;
		
		protected internal string MainPath
		{
			get { return main_path; }
			set { main_path = value; }
		}
		
		public string ScriptDirectory
		{
			get { return main_path; }
			set { main_path = value; }
		}
		
		/// <summary>
		/// Keeps the start label and path but turns null into "", then replaces every collection,
		/// so any earlier blocks and definitions are dropped.
		/// </summary>
		public void ResetState()
		{
			if (string.IsNullOrEmpty(read_start_lbl_name))
				read_start_lbl_name = "";
			if (string.IsNullOrEmpty(main_path))
				main_path = "";
			
			start_pos_def = false;
			settings.Make4ConsumeSpeed();
			LoadedFiles = new HashSet<string>();
			Blocks = new Dictionary<string, StmBlock>();
			
			SngDefConsts = new Dictionary<string, object>();
			SngDefNums = new Dictionary<string, Tuple<bool, string>>();
			SngDefStrs = new Dictionary<string, Tuple<bool, string>>();
		}
		
		internal static string CombinePaths(string p1, string p2)
		{
			// Each leading ".." and separator climbs one directory of p1; for "C:\a\b" and "..\c.txt"
			// the result is "C:\a\c.txt".
			while (p2.StartsWith(".." + Path.DirectorySeparatorChar))
			{
				p1 = Path.GetDirectoryName(p1);
				p2 = p2.Remove(0, 3);
			}
			
			// Path.Combine returns p2 unchanged when p2 is rooted.
			return Path.Combine(p1, p2);
		}
		
		/// <summary>
		/// Counts the leading path segments both paths share, then writes one ".." per remaining p1
		/// segment and then the remaining p2 segments; "C:\a\b" and "C:\a\c\d.txt" share 2
		/// segments, giving "..\c\d.txt", which CombinePaths turns back into "C:\a\c\d.txt".
		/// </summary>
		internal static string GetRelativePath(string p1, string p2)
		{
			var p1_spl = p1.Split(Path.DirectorySeparatorChar);
			var p2_spl = p2.Split(Path.DirectorySeparatorChar);
			
			var common_pref_count = p1_spl.Zip(p2_spl, (x, y) => Tuple.Create(x, y)).TakeWhile(a => (a.Item1 == a.Item2)).Count();
			
			var sb = new System.Text.StringBuilder();
			
			for (var i = 0; i < p1_spl.Length - common_pref_count; ++i)
				sb.Append("..").Append(Path.DirectorySeparatorChar);
			
			foreach (var sp in p2_spl.Skip(common_pref_count))
			{
				sb.Append(sp).Append(Path.DirectorySeparatorChar);
			}
			// Drops the separator appended after the last segment.
			sb.Length -= 1;
			
			return sb.ToString();
		}
		
		// returns true if file was read and added for the first time
		// otherwise returns false
		internal bool ReadFile(object context, string lbl)
		{
			lbl = lbl.Split('#')[0];
			
			// Registering before the existence check makes a second request for the same file
			// return false at once.
			if (!LoadedFiles.Add(lbl))
				return false;
			
			var fi = new FileInfo(lbl);
			if (!fi.Exists)
				throw new RefFileNotFound(context, fi.FullName);
			
			var full_path = fi.FullName;
			
			using var fs = fi.OpenRead();
			var sr = new StreamReader(fs);
			
			var prc_str = "!PreComp=";
			var pc_arr = new char[prc_str.Length];
			// Reads only as many characters as the marker has, to tell precompiled data from
			// script text.
			sr.ReadBlock(pc_arr, 0, pc_arr.Length);
			
			if (new string(pc_arr) == prc_str)
			{
				// StreamReader buffers ahead, so the stream is repositioned just past the marker
				// before binary reading.
				fs.Position = pc_arr.Length;
				var br = new BinaryReader(fs);
				LoadAdd(full_path, br);
			}
			else
			{
				fs.Position = 0;
				sr = new StreamReader(fs);
				
				var text = sr.ReadToEnd();
				// Carriage returns are removed and leading tabs trimmed, so indentation and
				// line-ending style do not matter.
				var lines = Array.ConvertAll(text.Replace("\r", "").Split('\n'), a => a.TrimStart('\t'));
				
				sr.Close();
				
				// The file's first block gets the label "#", which makes "path#" its key.
				StmBlock curbl = new StmBlock(this);
				curbl.Label = "#";
				curbl.fname = full_path;
				
				var endblc = false;
				foreach (var curstr in lines)
					if (curstr != "")
					{
						var first_word = curstr.SmartSplit(" ", 2)[0];
						// A "#" word opens a new block: the current one is registered if labelled
						// and sealed, and it is linked to the new block through next unless a
						// context-jump statement ended it.
						if (first_word.StartsWith("#"))
						{
							if (curbl.Label != "")
								Blocks.Add(curbl.fname + curbl.Label, curbl);
							
							if (endblc)
							{
								curbl.Seal();
								curbl = new StmBlock(this);
								endblc = false;
							}
							else
							{
								curbl.Seal();
								curbl.next = new StmBlock(this);
								curbl = curbl.next;
							}
							
							curbl.Label = first_word;
							curbl.fname = full_path;
							
							// The check runs after the previous block was registered, so a label
							// repeated in the same file throws here.
							if (Blocks.ContainsKey(curbl.fname + curbl.Label))
								throw new DuplicateLabelNameException(context, first_word);
						}
						else if (first_word != "" && !endblc)
						{
							var stm = StmBase.FromString(curbl, first_word, curstr.SmartSplit(" ", -1));
							// A line for which FromString gives null adds nothing.
							if (stm == null) continue;
							
							curbl.Statements.Add(stm);
							
							// A call ends its block; the following statements go into an
							// unlabelled continuation linked through next and not added to Blocks.
							if (stm is ICallOper)
							{
								if (curbl.Label != "")
									Blocks.Add(curbl.fname + curbl.Label, curbl);
								curbl.Seal();
								
								curbl.next = new StmBlock(this);
								curbl = curbl.next;
								curbl.Label = "";
								curbl.fname = full_path;
							}
							else if (stm is IContextJumpOper)
								endblc = true;
						}
					}
				
				// The last block is sealed and registered here, because no further label line
				// triggers it.
				curbl.Seal();
				if (curbl.Label != "")
					Blocks.Add(curbl.fname + curbl.Label, curbl);
			}
			
			return true;
		}
		
		public Script(string fname, ExecParams ep)
		{
			ResetState();
			settings = ep;
			if (ep.SupprIO)
				SupprIO = new SuppressedIOData();
			
			// Outside lib mode, the primary screen's working area size is published as the
			// constants WW and WH.
			var screen_size = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Size;
			if (!settings.lib_mode)
			{
				AddSngDef("WW", true, (double)screen_size.Width, VarAccessT.init_only, null);
				AddSngDef("WH", true, (double)screen_size.Height, VarAccessT.init_only, null);
			}
			
			// For "C:\s\main.txt#go" the whole path is kept as the start label, while main_path
			// becomes "C:\s".
			read_start_lbl_name = Path.GetFullPath(fname);
			if (read_start_lbl_name.Contains("#"))
				main_path = read_start_lbl_name.Remove(read_start_lbl_name.IndexOf('#'));
			else
				main_path = read_start_lbl_name;
			
			main_path = Path.GetDirectoryName(main_path);
			
			// ReadFile strips any "#label" itself; definitions are checked and blocks optimized
			// only after it returns.
			ReadFile(null, read_start_lbl_name);
			
			AllCheckSngDef();
			
			Optimize();
		}
		
		/// <summary>
		/// Used by LoadNew, which sets settings and paths itself instead of reading a file.
		/// </summary>
		protected internal Script()
		{
			ResetState();
		}
		
		/// <summary>
		/// With init_only, redefining an existing constant with an Equals value passes, while a
		/// different value or a name already used as a variable throws. Otherwise the name must not
		/// be a constant or a variable of the other type, and a later registration overwrites the
		/// (read-only flag, file) entry.
		/// </summary>
		public void AddSngDef(string vname, bool IsNum, object val, VarAccessT Access, string fname)
		{
			if (Access == VarAccessT.init_only)
			{
				if (SngDefNums.ContainsKey(vname) || SngDefStrs.ContainsKey(vname) ||
						SngDefConsts.ContainsKey(vname) && !Equals(SngDefConsts[vname], val))
					throw new CannotOverrideConstException(null);
				
				SngDefConsts[vname] = val;
			}
			else
			{
				if (SngDefConsts.ContainsKey(vname))
					throw new CannotOverrideConstException(null);
				
				if (((IsNum) ? SngDefStrs : SngDefNums).ContainsKey(vname))
					throw new ConflictingVarTypesException(null);
				
				((IsNum) ? SngDefNums : SngDefStrs)[vname] = Tuple.Create(Access == VarAccessT.read_only, fname);
			}
		}
		
		/// <summary>
		/// Each labelled block of bls with the unlabelled continuations that follow it through next,
		/// each block once; a walk along next stops where it comes back to a block already walked.
		/// </summary>
		internal IEnumerable<StmBlock> WithContinuations(IEnumerable<StmBlock> bls)
		{
			var seen = new HashSet<StmBlock>();
			// The source is snapshotted on first enumeration; the seen set keeps a continuation
			// shared by two chains from being yielded twice.
			foreach (var first in bls.ToArray())
				for (var bl = first; bl != null && (bl == first || bl.Label == "") && seen.Add(bl); bl = bl.next)
					yield return bl;
		}
		
		/// <summary>
		/// Runs CheckSngDef on every statement of every registered block and its continuations; it
		/// is called after loading and again when SaveContent pulls in new files.
		/// </summary>
		public void AllCheckSngDef()
		{
			foreach (var bl in WithContinuations(Blocks.Values))
				foreach (var stm in bl.Statements)
					stm.CheckSngDef();
		}
		
		/// <summary>
		/// Constants can never be overridden, and a read-only variable only from the file that
		/// defined it; a read-only number defined in a.txt throws when overridden from b.txt but
		/// passes from a.txt. Undefined names pass.
		/// </summary>
		public void CheckCanOverride(string vname, string fname)
		{
			if (SngDefConsts.ContainsKey(vname))
				throw new CannotOverrideConstException(null);
			if (SngDefNums.ContainsKey(vname))
			{
				var def = SngDefNums[vname];
				if (def.Item1 && def.Item2 != fname) throw new CannotOverrideReadonlyException(null);
			}
			else if (SngDefStrs.ContainsKey(vname))
			{
				var def = SngDefStrs[vname];
				if (def.Item1 && def.Item2 != fname) throw new CannotOverrideReadonlyException(null);
			}
		}
		
		/// <summary>
		/// Replaces each constant name with a literal of the value's type through ReplaceVar; a
		/// value that is not double, string or null throws WrongConstTypeException.
		/// </summary>
		public StmBase ReplaceAllConstsFor(StmBase stm)
		{
			foreach (var kv in this.SngDefConsts)
			{
				ExprParser.OptExprBase oe;
				if (kv.Value is double)
					oe = new ExprParser.OptNLiteralExpr((double)kv.Value);
				else if (kv.Value is string)
					oe = new ExprParser.OptSLiteralExpr((string)kv.Value);
				else if (kv.Value == null)
					oe = new ExprParser.OptNullLiteralExpr();
				else
					throw new WrongConstTypeException(null);
				
				stm = stm.ReplaceVar(kv.Key, oe, new string[0], new string[0], new string[0]);
			}
			
			return stm;
		}
		
		/// <summary>
		/// Same substitution as the statement overload, applied to an expression wrapper.
		/// </summary>
		public ExprParser.OptExprWrapper ReplaceAllConstsFor(ExprParser.OptExprWrapper oe)
		{
			foreach (var kv in this.SngDefConsts)
			{
				ExprParser.OptExprBase oeb;
				if (kv.Value is double)
					oeb = new ExprParser.OptNLiteralExpr((double)kv.Value);
				else if (kv.Value is string)
					oeb = new ExprParser.OptSLiteralExpr((string)kv.Value);
				else if (kv.Value == null)
					oeb = new ExprParser.OptNullLiteralExpr();
				else
					throw new WrongConstTypeException(null);
				
				oe = oe.ReplaceVar(kv.Key, oeb, new string[0], new string[0], new string[0]);
			}
			
			return oe;
		}
		
		public void Optimize()
		{
			// Constants are inlined into every statement before any reachability work.
			foreach (var bl in WithContinuations(Blocks.Values))
				for (var i = 0; i < bl.Statements.Count; ++i)
					bl.Statements[i] = this.ReplaceAllConstsFor(bl.Statements[i]);
			
			// Outside lib mode the values are cleared after inlining but the names stay, so they
			// still count as constants; in lib mode the values are kept so SaveContent writes
			// them.
			if (!settings.lib_mode)
				foreach (var key in this.SngDefConsts.Keys.ToArray())
					this.SngDefConsts[key] = null;
			
			var continue_reduction = true;
			var set = new List<DynamicStmBlockRef>();
			
			// Each pass checks block sizes, rewrites reachable blocks and may remove unreachable
			// ones; passes repeat while a statement list changed or the set of dynamic references
			// changed.
			while (continue_reduction)
			{
				var all = WithContinuations(Blocks.Values).ToList();
				foreach (var bl in all)
					if (bl.Statements.Count > settings.max_block_size)
						throw new BlockTooBigException(null, GetRelativePath(bl.OwnerScript.main_path, bl.fname + bl.Label), bl.Statements.Count, settings.max_block_size);
				
				var reachable = new HashSet<StmBlock>();
				
				// Unused blocks can only be dropped when no entry block or continuation of one holds a
				// dynamic block reference, because a computed target could name any block.
				var entries = start_pos_def ? WithContinuations(Blocks.Values.Where(a => a.StartPos)).ToList() : all;
				var can_rem_unused_bl = !entries.SelectMany(a => a.GetAllFRefs()).Any(a => a is DynamicStmBlockRef);
				// Without start positions and with no dynamic references, entries already hold
				// every block, so references are not followed.
				var can_rem_unused_bl_and_conval = (start_pos_def || !can_rem_unused_bl);
				
				var to_process = new HashSet<StmBlock>(entries);
				
				var cur_set = all.SelectMany(a => a.GetAllFRefs()).OfType<DynamicStmBlockRef>().ToList();
				// On the first pass set is empty, so this is false and only a changed block can
				// start another pass.
				continue_reduction = ((cur_set.Count != 0) && set.Except(cur_set).Any());
				set = cur_set;
				
				var recalc_next_rem = new List<StmBlock>();
				
				// In lib mode every block may be entered by a call from the including script, with its
				// variables set, so no block is final-optimized there.
				if (can_rem_unused_bl && !settings.lib_mode)
				{
					recalc_next_rem.AddRange(to_process);
					foreach (var bl in to_process)
					{
						foreach (var possible_ref in bl.GetAllFRefs())
							recalc_next_rem.Remove((possible_ref as StaticStmBlockRef).bl);
						
						recalc_next_rem.Remove(bl.next);
					}
				}
				
				while (to_process.Count != 0)
				{
					var cur = to_process.First();
					to_process.Remove(cur);
					
					// cur.next is queued even when it is null.
					if (cur == null)
						continue;
					
					if (!reachable.Add(cur))
						continue;
					
					// Whether cur is in recalc_next_rem is passed as the second argument, and the
					// work queue is passed along as well.
					var new_stms = StmParser_implementation______.StmParser_implementation______.GetBlockChain(cur, recalc_next_rem.Contains(cur), to_process);
					
					// Another pass is needed when the statement count changed or any statement
					// pair is not IsSame.
					continue_reduction = (continue_reduction
						|| cur.Statements.Count != new_stms.Count
						|| !cur.Statements.Zip(new_stms, (a, b) => a.IsSame(b)).All(a => a));
					
					cur.Statements = new_stms;
					
					if (can_rem_unused_bl_and_conval)
					{
						var targets = cur.GetAllFRefs().OfType<StaticStmBlockRef>().Select(a => a.bl);
						foreach (var target in targets)
							to_process.Add(target);
						to_process.Add(cur.next);
					}
				}
				
				// A computed target in any reached block could name any block too.
				if (can_rem_unused_bl && !settings.lib_mode && !reachable.SelectMany(a => a.GetAllFRefs()).Any(a => a is DynamicStmBlockRef))
					foreach (var kv in Blocks.ToList())
						if (!reachable.Contains(kv.Value))
							Blocks.Remove(kv.Key);
			}
			
			// True as well when there are no references at all.
			if (WithContinuations(Blocks.Values).SelectMany(a => a.GetAllFRefs()).All(a => a is StaticStmBlockRef))
				LoadedFiles = null;
			
			foreach (var bl in WithContinuations(Blocks.Values))
				bl.Seal();
		}
		
		public void Execute()
		{
			Execute(read_start_lbl_name);
		}
		
		public void Execute(string entry_point)
		{
			if (settings.lib_mode)
				throw new CannotExecInLibModeException(null);
			// A bare file path gets "#" appended so it names that file's first block.
			if (!entry_point.Contains("#"))
				entry_point += "#";
			if (!Blocks.ContainsKey(entry_point))
				throw new EntryPointNotFoundException(null);
			
			var ec = new ExecutingContext(this, Blocks[entry_point], 10000);
			if (start_pos_def && !ec.curr.StartPos)
				throw new CanOnlyStartFromStartPosException(null);
			
			while (ec.ExecuteNext()) ;
			
			if (stoped != null)
				stoped();
		}
		
		/// <summary>
		/// Writes the file name, start flag, constants, string variables, numeric variables, then
		/// blocks grouped by file; LoadContent reads them back in this order.
		/// </summary>
		public void SaveContent(BinaryWriter bw)
		{
			var name = read_start_lbl_name.Substring(read_start_lbl_name.LastIndexOf(Path.DirectorySeparatorChar) + 1);
			
			// Each dynamic reference that optimizes to an SInputSValue is loaded as a file; if
			// that adds a new file its definitions are checked and the scan repeats, since the new
			// blocks may hold more references.
			if (LoadedFiles != null)
			{
				bool cont;
				do
				{
					cont = true;
					var ref_exprs = Blocks.Values.SelectMany(a => a.GetAllFRefs()).OfType<DynamicStmBlockRef>().Select(a => a.s).ToList();
					foreach (var ref_expr in ref_exprs)
					{
						var opt_expr = ref_expr.Optimize(new HashSet<string>(), new HashSet<string>());
						if (opt_expr is SInputSValue && ReadFile(null, opt_expr.res))
						{
							cont = false;
							AllCheckSngDef();
						}
					}
				}
				while (!cont);
			}
			
			bw.Write(name.Contains("#") ? name.Remove(name.IndexOf('#')) : name);
			
			bw.Write(start_pos_def);
			bw.Write(SngDefConsts.Count);
			foreach (var kv in this.SngDefConsts)
			{
				bw.Write(kv.Key);
				
				// Type byte 2 marks a string and 3 a double; any other value, such as a constant
				// nulled by Optimize, is written as 1 with no payload.
				if (kv.Value is string)
				{
					bw.Write((byte)2);
					bw.Write((string)kv.Value);
					continue;
				}
				if (kv.Value is double)
				{
					bw.Write((byte)3);
					bw.Write((double)kv.Value);
					continue;
				}
				
				bw.Write((byte)1);
			}
			
			bw.Write(SngDefStrs.Count);
			foreach (var kv in this.SngDefStrs)
			{
				bw.Write(kv.Key);
				bw.Write(kv.Value.Item1);
				bw.Write(GetRelativePath(main_path, kv.Value.Item2));
			}
			
			bw.Write(SngDefNums.Count);
			foreach (var kv in this.SngDefNums)
			{
				bw.Write(kv.Key);
				bw.Write(kv.Value.Item1);
				bw.Write(GetRelativePath(main_path, kv.Value.Item2));
			}
			
			bw.Write(Blocks.Count);
			// Keys split at their first '#', giving the file path and the label without its '#';
			// LoadContent adds the '#' back.
			var sorted_bls_by_name = Blocks.Select(a => Tuple.Create(a.Key.Split(new[] { '#' }, 2), a.Value)).GroupBy(a => a.Item1[0], a => Tuple.Create(a.Item1[1], a.Item2)).ToList();
			bw.Write(sorted_bls_by_name.Count);
			foreach (var file_bls in sorted_bls_by_name)
			{
				bw.Write(GetRelativePath(main_path, file_bls.Key));
				var file_bls_list = file_bls.ToList();
				bw.Write(file_bls_list.Count);
				foreach (var lbl_bl in file_bls_list)
				{
					// The id comes first so LoadContent can place the block in its array slot
					// before reading it.
					lbl_bl.Item2.SaveId(bw);
					bw.Write(lbl_bl.Item1);
					lbl_bl.Item2.Save(bw);
				}
			}
		}
		
		public void SaveLib(string fname)
		{
			if (!settings.lib_mode)
				throw new CannotSerializeInExecModeException(null);
			
			using (var fs = File.Create(fname))
			using (var sw = new StreamWriter(fs))
			{
				// The text marker is flushed before binary writing begins, so it precedes the data
				// and ReadFile recognizes it.
				sw.Write("!PreComp=");
				sw.Flush();
				var bw = new BinaryWriter(fs);
				bw.Write(true); // LibMode
				SaveContent(bw);
			}
		}
		
		public void Serialize(Stream str)
		{
			var bw = new BinaryWriter(str);
			// Data written here has the flag false, so LoadAdd refuses it and only LoadNew reads
			// it.
			bw.Write(false); // LibMode
			SaveContent(bw);
		}
		
		internal void LoadContent(string virtual_path, BinaryReader br)
		{
			var old_name = br.ReadString();
			// Blocks saved under the main file's name are renamed to the name this data is loaded
			// under; data saved from "main.txt" and loaded as "C:\x\lib.bin" gets keys such as
			// "C:\x\lib.bin#".
			var new_name = virtual_path.Split(Path.DirectorySeparatorChar).Last();
			
			var cur_path = Path.GetDirectoryName(virtual_path);
			
			// ORed so loading a library never clears a start-position flag already set.
			start_pos_def = br.ReadBoolean() || start_pos_def;
			for (var sngdefconstcount = br.ReadInt32(); 1 <= sngdefconstcount; --sngdefconstcount)
			{
				var vname = br.ReadString();
				var valtype = br.ReadByte();
				
				object val = null;
				switch (valtype)
				{
					case 1: val = null; break;
					case 2: val = br.ReadString(); break;
					case 3: val = br.ReadDouble(); break;
				}
				
				// For constants only the value matters; the number flag is not consulted with
				// init_only.
				AddSngDef(vname, val is double, val, VarAccessT.init_only, null);
			}
			
			for (var sngdefstrcount = br.ReadInt32(); 1 <= sngdefstrcount; --sngdefstrcount)
			{
				var vname = br.ReadString();
				var IsReadOnly = br.ReadBoolean();
				var deffname = CombinePaths(cur_path, br.ReadString());
				
				AddSngDef(vname, false, null, (IsReadOnly) ? VarAccessT.read_only : VarAccessT.none, deffname);
			}
			
			for (var sngdefnumcount = br.ReadInt32(); 1 <= sngdefnumcount; --sngdefnumcount)
			{
				var vname = br.ReadString();
				var IsReadOnly = br.ReadBoolean();
				var deffname = CombinePaths(cur_path, br.ReadString());
				
				AddSngDef(vname, true, null, (IsReadOnly) ? VarAccessT.read_only : VarAccessT.none, deffname);
			}
			
			// Every block is created up front so Load can resolve references to blocks whose data
			// comes later.
			var bls = new StmBlock[br.ReadInt32()];
			for (var i = 0; i < bls.Length; ++i)
				bls[i] = new StmBlock(this);
			
			for (var filesc = br.ReadInt32(); 1 <= filesc; --filesc)
			{
				var fname = br.ReadString();
				if (fname == old_name)
					fname = new_name;
				fname = CombinePaths(cur_path, fname);
				
				for (var blsc = br.ReadInt32(); 1 <= blsc; --blsc)
				{
					var id = br.ReadInt32();
					bls[id].fname = fname;
					bls[id].Label = "#" + br.ReadString();
					bls[id].Load(br, bls);
				}
			}
			
			for (var i = 0; i < bls.Length; ++i)
			{
				var cur = bls[i].fname + bls[i].Label;
				// A block whose path and label are already registered throws instead of replacing
				// it.
				if (!this.Blocks.ContainsKey(cur))
					 this.Blocks.Add(cur, bls[i]);
				else
					throw new DuplicateLabelNameException(null, cur);
			}
		}
		
		public void LoadAdd(string virtual_path, BinaryReader br)
		{
			// The leading flag is true only for data written by SaveLib.
			if (!br.ReadBoolean()) //LibMode
				throw new CannotLoadAddSerializedScript(null);
			LoadContent(virtual_path, br);
		}
		
		public static Script LoadNew(string virtual_path, Stream str, ExecParams ep)
		{
			var res = new Script();
			res.settings = ep;
			if (ep.SupprIO)
				res.SupprIO = new SuppressedIOData();
			
			res.read_start_lbl_name = virtual_path;
			if (res.read_start_lbl_name.Contains("#"))
				res.main_path = res.read_start_lbl_name.Remove(res.read_start_lbl_name.IndexOf('#'));
			else
				res.main_path = res.read_start_lbl_name;
			
			res.main_path = Path.GetDirectoryName(res.main_path);
			
			var br = new BinaryReader(str);
			// The mode flag is skipped, so data from either SaveLib or Serialize loads here.
			br.ReadBoolean(); // LibMode
			res.LoadContent(virtual_path.Split('#')[0], br);
			// LoadAdd leaves optimizing to the Script constructor, which runs once every file is read.
			res.Optimize();
			
			return res;
		}
		
		public override string ToString()
		{
			var sb = new System.Text.StringBuilder();
			// Lists each file's relative path, then each of its registered blocks' label followed
			// by the block's own text.
			var bls_grouped_by_file_name = this.Blocks.Values.GroupBy(a => a.fname);
			
			foreach (var bls_for_file in bls_grouped_by_file_name)
			{
				sb.Append(string.Format(" (file {0})", GetRelativePath(main_path, bls_for_file.Key)));
				sb.Append("\n");
				foreach (var bl in bls_for_file)
				{
					sb.Append(bl.Label);
					sb.Append("\n");
					sb.Append(bl.ToString());
					sb.Append("\n");
				}
			}
			
			return sb.ToString();
		}
	}
}
