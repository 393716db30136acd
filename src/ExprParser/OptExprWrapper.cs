/*
 * Holds an optimized expression tree together with three slot arrays (numeric, string, object),
 * parallel arrays of their variable names, and two sets of names checked at run time. Optimize,
 * FinalOptimize and ReplaceVar share one path: turn the tree's slot references back into names,
 * reject names given a type that clashes with a check, deduce each variable's type, allocate fresh
 * slots, bind the tree to them, optimize it, and wrap the result through GetOptInst. StartCalc
 * copies caller values into the slots by name and then runs MainCalcProc, if ResetCalc has set it.
 * Save writes the check keys and name arrays before the tree, and Load reads them back in that
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using PABCSystem;
using ExprParser_implementation______;
using PABCSystem_implementation______;


namespace ExprParser
{
	public abstract class OptExprWrapper
	{
		/// <summary>
		/// Numeric slots: index i holds the value of n_vars_names[i]; StartCalc writes them before
		/// each run.
		/// </summary>
		public double[] n_vars;
		
		public string[] s_vars;
		
		/// <summary>
		/// Slots for variables of no fixed type; StartCalc stores a double, a string or null in
		/// them.
		/// </summary>
		public object[] o_vars;
		
		/// <summary>
		/// Each name array runs parallel to its slot array and has the same length.
		/// </summary>
		public string[] n_vars_names;
		
		public string[] s_vars_names;
		
		public string[] o_vars_names;
		
		/// <summary>
		/// Keys are names that must not arrive as strings (StartCalc throws ValueCannotBeStr); the
		/// values are set to null by Optimize, FinalOptimize, ReplaceVar and Load.
		/// </summary>
		public Dictionary<string, ExprContextArea> NumChecks;
		
		/// <summary>
		/// Keys are names that must not arrive as numbers (StartCalc throws ValueCannotBeNum).
		/// </summary>
		public Dictionary<string, ExprContextArea> StrChecks;
		
		/// <summary>
		/// Multicast action built by ResetCalc; null when the tree yields no calc steps.
		/// </summary>
		public CalcAction MainCalcProc;
		
		public abstract OptExprBase GetMain();
		
		public abstract void SetMain(OptExprBase Main);
		
		/// <summary>
		/// Gives Copy a blank instance of the concrete subclass.
		/// </summary>
		protected internal abstract OptExprWrapper GetNewInst();
		
		public abstract object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars);
		
		/// <summary>
		/// Creating the check dictionaries here means Copy, IsSame and StartCalc always find them
		/// non-null.
		/// </summary>
		public OptExprWrapper()
		{
			InitChecks();
		}
		
		public void InitChecks()
		{
			NumChecks = new Dictionary<string, ExprContextArea>();
			StrChecks = new Dictionary<string, ExprContextArea>();
		}

		
		/// <summary>
		/// Slot and name arrays are shared by reference, so a copy and its source write into the
		/// same slots during StartCalc; only the check dictionaries are new. The tree is whatever
		/// GetNewInst supplies.
		/// </summary>
		public OptExprWrapper Copy()
		{
			var wr = GetNewInst();
			wr.n_vars = n_vars;
			wr.s_vars = s_vars;
			wr.o_vars = o_vars;
			wr.n_vars_names = n_vars_names;
			wr.s_vars_names = s_vars_names;
			wr.o_vars_names = o_vars_names;
			wr.NumChecks = NumChecks.ToDictionary(a => a.Key, a => a.Value);
			wr.StrChecks = StrChecks.ToDictionary(a => a.Key, a => a.Value);
			return wr;
		}
		
		/// <summary>
		/// SequenceEqual compares dictionary pairs in enumeration order, so two wrappers with the
		/// same checks enumerated differently count as different.
		/// </summary>
		public bool IsSame(OptExprWrapper wrapper)
		{
			return n_vars_names.SequenceEqual(wrapper.n_vars_names)
				&& s_vars_names.SequenceEqual(wrapper.s_vars_names)
				&& o_vars_names.SequenceEqual(wrapper.o_vars_names)
				&& NumChecks.SequenceEqual(wrapper.NumChecks)
				&& StrChecks.SequenceEqual(wrapper.StrChecks)
				&& GetMain().IsSame(wrapper.GetMain());
		}
		
		/// <summary>
		/// Returns this wrapper when checks and tree are unchanged; otherwise picks a new wrapper
		/// by the tree's class. The tree is pointed at the chosen wrapper in both cases.
		/// </summary>
		protected internal OptExprWrapper GetOptInst(IOptExpr Main, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
		{
			OptExprWrapper res;
			// The parameters shadow the fields, so the fields need "this.".
			if (this.NumChecks.SequenceEqual(NumChecks) && this.StrChecks.SequenceEqual(StrChecks) && Main.IsSame(GetMain()))
			{
				res = this;
			}
			else
			{
				if (Main is OptNExprBase)
				{
					res = new OptNExprWrapper(Main as OptNExprBase);
				}
				else if (Main is OptSExprBase)
				{
					res = new OptSExprWrapper(Main as OptSExprBase);
				}
				else
				{
					res = new OptOExprWrapper(Main as OptOExprBase);
				}
			}
			Main.SetWrapper(res);
			return res;
		}
		
		/// <summary>
		/// gnvn and gsvn are names now known to be numeric and string. Example: o_vars_names {y}
		/// and gnvn {y} moves y into the numeric set and drops any numeric check on y.
		/// </summary>
		public OptExprWrapper Optimize(HashSet<string> gnvn, HashSet<string> gsvn)
		{
			OptExprWrapper res;
			// Slot references become name references so the tree can be bound to new arrays below.
			var main = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
			// A name given as numeric but checked as string is a type conflict.
			foreach (var s in gnvn)
			{
				if (StrChecks.ContainsKey(s))
				{
					// exception
					throw new ConflictingExprTypesException(null, null);
				}
			}
			foreach (var s in gsvn)
			{
				if (NumChecks.ContainsKey(s))
				{
					throw new ConflictingExprTypesException(null, null);
				}
			}
			// Keys are kept but values are reset to null.
			var new_num_checks = NumChecks.ToDictionary(a => a.Key, a => (ExprContextArea)null);
			var new_str_checks = StrChecks.ToDictionary(a => a.Key, a => (ExprContextArea)null);
			// A name whose type is now given needs no run-time check.
			foreach (var s in gnvn)
			{
				new_num_checks.Remove(s);
			}
			foreach (var s in gsvn)
			{
				new_str_checks.Remove(s);
			}
			var nvr_set = n_vars_names.ToHashSet();
			var svr_set = s_vars_names.ToHashSet();
			var ovr_set = o_vars_names.ToHashSet();
			foreach (var s in gnvn)
			{
				ovr_set.Remove(s);
				nvr_set.Add(s);
			}
			foreach (var s in gsvn)
			{
				ovr_set.Remove(s);
				svr_set.Add(s);
			}
			// These start empty and are the only source of the new name arrays, so whatever
			// DeduseVarsTypes puts in them decides the slot layout; the check dictionaries are
			// passed in as well.
			var ndc = new HashSet<string>();
			var sdc = new HashSet<string>();
			var odc = new HashSet<string>();
			main.DeduseVarsTypes(nvr_set, svr_set, ovr_set, gnvn, gsvn, null, ndc, sdc, odc, true, true, new_num_checks, new_str_checks);
			// String slots start as "", the same default StartCalc uses for a missing string.
			var na = new double[ndc.Count];
			var sa = PABCSystem.PABCSystem.ArrFill(sdc.Count, "");
			var oa = new object[odc.Count];
			// The order of ToArray fixes each name's index; nar[i] names na[i].
			var nar = ndc.ToArray();
			var sar = sdc.ToArray();
			var oar = odc.ToArray();
			main = main.FixVarExprs(na, sa, oa, nar, sar, oar);
			main = main.Optimize(nar, sar, oar);
			res = GetOptInst(main, new_num_checks, new_str_checks);
			// On reuse, this wrapper keeps its own arrays and checks, and ClampLists is not
			// called.
			if (res == this)
			{
				return res;
			}
			res.NumChecks = new_num_checks;
			res.StrChecks = new_str_checks;
			res.n_vars_names = nar;
			res.s_vars_names = sar;
			res.o_vars_names = oar;
			res.n_vars = na;
			res.s_vars = sa;
			res.o_vars = oa;
			// ClampLists runs only after the new wrapper has its arrays.
			main.ClampLists();
			return res;
		}
		
		/// <summary>
		/// Unlike Optimize, type deduction starts from the given sets alone (govn included), not
		/// from the current names, and binding uses FinalFixVarExprs.
		/// </summary>
		public OptExprWrapper FinalOptimize(HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn)
		{
			OptExprWrapper res;
			var main = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
			foreach (var s in gnvn)
			{
				if (StrChecks.ContainsKey(s))
				{
					// exception
					throw new ConflictingExprTypesException(null, null);
				}
			}
			foreach (var s in gsvn)
			{
				if (NumChecks.ContainsKey(s))
				{
					throw new ConflictingExprTypesException(null, null);
				}
			}
			var new_num_checks = NumChecks.ToDictionary(a => a.Key, a => (ExprContextArea)null);
			var new_str_checks = StrChecks.ToDictionary(a => a.Key, a => (ExprContextArea)null);
			foreach (var s in gnvn)
			{
				new_num_checks.Remove(s);
			}
			foreach (var s in gsvn)
			{
				new_str_checks.Remove(s);
			}
			var ndc = new HashSet<string>();
			var sdc = new HashSet<string>();
			var odc = new HashSet<string>();
			// The wrapper's current name sets are not passed, so only gnvn, gsvn and govn seed the
			// deduction.
			main.DeduseVarsTypes(gnvn, gsvn, govn, gnvn, gsvn, govn, ndc, sdc, odc, true, true, new_num_checks, new_str_checks);
			var na = new double[ndc.Count];
			var sa = PABCSystem.PABCSystem.ArrFill(sdc.Count, "");
			var oa = new object[odc.Count];
			var nar = ndc.ToArray();
			var sar = sdc.ToArray();
			var oar = odc.ToArray();
			main = main.FinalFixVarExprs(na, sa, oa, nar, sar, oar);
			main = main.Optimize(nar, sar, oar);
			res = GetOptInst(main, new_num_checks, new_str_checks);
			if (res == this)
			{
				return res;
			}
			res.NumChecks = new_num_checks;
			res.StrChecks = new_str_checks;
			res.n_vars_names = nar;
			res.s_vars_names = sar;
			res.o_vars_names = oar;
			res.n_vars = na;
			res.s_vars = sa;
			res.o_vars = oa;
			main.ClampLists();
			return res;
		}
		
		/// <summary>
		/// Substitutes oe for variable vn. The names oe's slots refer to are passed as envn, esvn
		/// and eovn and unfixed first, then merged: envn names become numeric and esvn names become
		/// string.
		/// </summary>
		public OptExprWrapper ReplaceVar(string vn, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
		{
			OptExprWrapper res;
			var main = GetMain().UnFixVarExprs(n_vars_names, s_vars_names, o_vars_names);
			main = main.ReplaceVar(vn, oe.UnFixVarExprs(envn, esvn, eovn) as OptExprBase);
			foreach (var s in envn)
			{
				if (StrChecks.ContainsKey(s))
				{
					// exception
					throw new ConflictingExprTypesException(null, null);
				}
			}
			foreach (var s in esvn)
			{
				if (NumChecks.ContainsKey(s))
				{
					throw new ConflictingExprTypesException(null, null);
				}
			}
			var new_num_checks = NumChecks.ToDictionary(a => a.Key, a => (ExprContextArea)null);
			var new_str_checks = StrChecks.ToDictionary(a => a.Key, a => (ExprContextArea)null);
			foreach (var s in envn)
			{
				new_num_checks.Remove(s);
			}
			foreach (var s in esvn)
			{
				new_str_checks.Remove(s);
			}
			var nvr_set = n_vars_names.ToHashSet();
			var svr_set = s_vars_names.ToHashSet();
			var ovr_set = o_vars_names.ToHashSet();
			foreach (var s in envn)
			{
				ovr_set.Remove(s);
				nvr_set.Add(s);
			}
			foreach (var s in esvn)
			{
				ovr_set.Remove(s);
				svr_set.Add(s);
			}
			// An eovn name joins the object set only when it is not already numeric or string.
			foreach (var s in eovn)
			{
				if (!(nvr_set.Contains(s) || svr_set.Contains(s)))
				{
					PABCSystem_implementation______.PABCSystem_implementation______.atv(ref ovr_set, s);
				}
			}
			var ndc = new HashSet<string>();
			var sdc = new HashSet<string>();
			var odc = new HashSet<string>();
			main.DeduseVarsTypes(nvr_set, svr_set, ovr_set, envn.ToHashSet(), esvn.ToHashSet(), eovn.ToHashSet(), ndc, sdc, odc, true, true, new_num_checks, new_str_checks);
			var na = new double[ndc.Count];
			var sa = PABCSystem.PABCSystem.ArrFill(sdc.Count, "");
			var oa = new object[odc.Count];
			var nar = ndc.ToArray();
			var sar = sdc.ToArray();
			var oar = odc.ToArray();
			main = main.FixVarExprs(na, sa, oa, nar, sar, oar);
			main = main.Optimize(nar, sar, oar);
			res = GetOptInst(main, new_num_checks, new_str_checks);
			if (res == this)
			{
				return res;
			}
			res.NumChecks = new_num_checks;
			res.StrChecks = new_str_checks;
			res.n_vars_names = nar;
			res.s_vars_names = sar;
			res.o_vars_names = oar;
			res.n_vars = na;
			res.s_vars = sa;
			res.o_vars = oa;
			main.ClampLists();
			return res;
		}
		
		/// <summary>
		/// Takes the inserted tree and its name arrays from another wrapper.
		/// </summary>
		public OptExprWrapper ReplaceVar(string vn, OptExprWrapper oe)
		{
			return ReplaceVar(vn, oe.GetMain(), oe.n_vars_names, oe.s_vars_names, oe.o_vars_names);
		}
		
		/// <summary>
		/// The statement "vname=value" for this wrapper. The wrapper knows no block, so the
		/// statement's Block and OwnerScript are left for the caller to set.
		/// </summary>
		public StmParser.ExprStm CreateAssignStm(string vname)
		{
			return new StmParser.ExprStm(vname, this, null, null);
		}
		
		/// <summary>
		/// Linear search through all three name arrays.
		/// </summary>
		public bool DoesUseVar(string vn)
		{
			return n_vars_names.Contains(vn) || s_vars_names.Contains(vn) || o_vars_names.Contains(vn);
		}
		
		/// <summary>
		/// Delegate.Combine of an empty array returns null, which leaves MainCalcProc null and
		/// makes StartCalc skip the run.
		/// </summary>
		public void ResetCalc()
		{
			var calc = Delegate.Combine(GetMain().GetCalc().Cast<Delegate>().ToArray()) as Action;
			MainCalcProc = calc != null ? new CalcAction(calc.Invoke) : null;
		}
		
		/// <summary>
		/// Checks run before any slot is written, so a type conflict leaves the slots unchanged.
		/// Example: n_vars_names {x, y} with input {x: 2} gives slots [2, 0].
		/// </summary>
		protected internal void StartCalc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
		{
			foreach (string name in NumChecks.Keys)
			{
				if (s_vars.ContainsKey(name))
				{
					throw new ValueCannotBeStr();
				}
			}
			foreach (string name in StrChecks.Keys)
			{
				if (n_vars.ContainsKey(name))
				{
					throw new ValueCannotBeNum();
				}
			}
			for (int i = 0; i <= n_vars_names.Length - 1; i++)
			{
				string name = n_vars_names[i];
				if (n_vars.ContainsKey(name))
				{
					this.n_vars[i] = n_vars[name];
				}
				else
				{
					this.n_vars[i] = 0;
				}
			}
			for (int i = 0; i <= s_vars_names.Length - 1; i++)
			{
				string name = s_vars_names[i];
				if (s_vars.ContainsKey(name))
				{
					this.s_vars[i] = s_vars[name];
				}
				else
				{
					this.s_vars[i] = "";
				}
			}
			// A name present in both dictionaries takes its numeric value.
			for (int i = 0; i <= o_vars_names.Length - 1; i++)
			{
				string name = o_vars_names[i];
				if (n_vars.ContainsKey(name))
				{
					o_vars[i] = n_vars[name];
				}
				else if (s_vars.ContainsKey(name))
				{
					o_vars[i] = s_vars[name];
				}
				else
				{
					o_vars[i] = null;
				}
			}
			// Results are produced only through MainCalcProc; if ResetCalc was never called,
			// nothing is computed.
			if (!(MainCalcProc is null))
			{
				MainCalcProc();
			}
		}






		/// <summary>
		/// A new OptConverter does the whole conversion; conv is passed through to it.
		/// </summary>
		public static OptExprWrapper FromExpr(Expr e, Func<OptExprBase, OptExprBase> conv)
		{
			var converter = new OptConverter();
			return converter.GetOptExprWrapper(e, conv);
		}

		
		/// <summary>
		/// Only check keys are written, since their values are dropped, and slot values are not
		/// saved.
		/// </summary>
		public void Save(System.IO.BinaryWriter bw)
		{
			bw.Write(NumChecks.Count);
			foreach (string key in NumChecks.Keys)
			{
				bw.Write(key);
			}
			bw.Write(StrChecks.Count);
			foreach (string key in StrChecks.Keys)
			{
				bw.Write(key);
			}
			bw.Write(n_vars_names.Length);
			foreach (string s in n_vars_names)
			{
				bw.Write(s);
			}
			bw.Write(s_vars_names.Length);
			foreach (string s in s_vars_names)
			{
				bw.Write(s);
			}
			bw.Write(o_vars_names.Length);
			foreach (string s in o_vars_names)
			{
				bw.Write(s);
			}
			GetMain().Save(bw);
		}
		
		/// <summary>
		/// Reads in Save's order. The dictionary indexer makes a repeated check key count once. The
		/// slots are allocated before the tree loads so the tree can bind to them.
		/// </summary>
		public static OptExprWrapper Load(System.IO.BinaryReader br)
		{
			OptExprWrapper res;
			var nc = new Dictionary<string, ExprContextArea>();
			int nc_count = br.ReadInt32();
			for (int i = 1; i <= nc_count; i++)
			{
				nc[br.ReadString()] = null;
			}
			var sc = new Dictionary<string, ExprContextArea>();
			int sc_count = br.ReadInt32();
			for (int i = 1; i <= sc_count; i++)
			{
				sc[br.ReadString()] = null;
			}
			var nvna = new string[br.ReadInt32()];
			for (int i = 0; i <= nvna.Length - 1; i++)
			{
				nvna[i] = br.ReadString();
			}
			var svna = new string[br.ReadInt32()];
			for (int i = 0; i <= svna.Length - 1; i++)
			{
				svna[i] = br.ReadString();
			}
			var ovna = new string[br.ReadInt32()];
			for (int i = 0; i <= ovna.Length - 1; i++)
			{
				ovna[i] = br.ReadString();
			}
			var nva = PABCSystem.PABCSystem.ArrFill((nvna.Length), 0.0);
			var sva = PABCSystem.PABCSystem.ArrFill((svna.Length), "");
			var ova = PABCSystem.PABCSystem.ArrFill((ovna.Length), (object)null);
			OptExprBase main = OptExprBase.Load(br, nva, sva, ova);
			if (main is OptNExprBase)
			{
				res = new OptNExprWrapper(main as OptNExprBase);
			}
			else if (main is OptSExprBase)
			{
				res = new OptSExprWrapper(main as OptSExprBase);
			}
			else
			{
				res = new OptOExprWrapper(main as OptOExprBase);
			}
			// As in GetOptInst, the expression points back at its wrapper (its messages print through it).
			main.SetWrapper(res);
			res.NumChecks = nc;
			res.StrChecks = sc;
			res.n_vars_names = nvna;
			res.s_vars_names = svna;
			res.o_vars_names = ovna;
			res.n_vars = nva;
			res.s_vars = sva;
			res.o_vars = ova;
			return res;
		}
		
		/// <summary>
		/// The name arrays are needed to print slot references as variable names.
		/// </summary>
		public override string ToString()
		{
			return GetMain().ToString(n_vars_names, s_vars_names, o_vars_names);
		}
		public string DebugStr
		{
			get
			{
				return ToString();
			}
		}
		
		/// <summary>
		/// The ReadKey helpers return the pair's key, and the ReadValue helpers return its value.
		/// </summary>
		public string ReadKeyA(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Key;
		}
		
		public ExprContextArea ReadValueA(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Value;
		}
		
		public string ReadKeyB(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Key;
		}
		
		public ExprContextArea ReadValueB(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Value;
		}
		
		public string ReadKeyC(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Key;
		}
		
		/// <summary>
		/// The NullValue helpers ignore the pair and return null, matching the value selector used
		/// when building the new check dictionaries.
		/// </summary>
		public ExprContextArea NullValueA(KeyValuePair<string, ExprContextArea> pair)
		{
			return null;
		}
		
		public string ReadKeyD(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Key;
		}
		
		public ExprContextArea NullValueB(KeyValuePair<string, ExprContextArea> pair)
		{
			return null;
		}
		
		public string ReadKeyE(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Key;
		}
		
		public ExprContextArea NullValueC(KeyValuePair<string, ExprContextArea> pair)
		{
			return null;
		}
		
		public string ReadKeyF(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Key;
		}
		
		public ExprContextArea NullValueD(KeyValuePair<string, ExprContextArea> pair)
		{
			return null;
		}
		
		public string ReadKeyG(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Key;
		}
		
		public ExprContextArea NullValueE(KeyValuePair<string, ExprContextArea> pair)
		{
			return null;
		}
		
		/// <summary>
		/// Same key selector as the other ReadKey helpers.
		/// </summary>
		public string ReadKeyH(KeyValuePair<string, ExprContextArea> pair)
		{
			return pair.Key;
		}
		
		public ExprContextArea NullValueF(KeyValuePair<string, ExprContextArea> pair)
		{
			return null;
		}
	}
	
}
