/*
 * Represents variable references in the optimized expression tree and the typed wrappers that
 * evaluate such a tree. A variable starts as an UnOptVarExpr known only by name. DeduseVarsTypes
 * moves that name between object, number and string name sets to infer its type. FixVarExprs or
 * FinalFixVarExprs then replaces it with an OptNVarExpr, OptSVarExpr or OptOVarExpr that reads one
 * slot of a value array, and UnFixVarExprs turns a fixed node back into a named one. Fixed nodes
 * serialize as a two-byte tag plus the slot index. Each wrapper owns a root node, can copy it with
 * the copy's wrapper link pointing at the new wrapper, and returns the root's result after
 * StartCalc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExprParser
{
    /// <summary>
    /// A variable reference not yet bound to a slot, identified only by its name and treated as an
    /// object-typed node until fixed.
    /// </summary>
    public sealed class UnOptVarExpr : OptOExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
    {
        public string name;

        public void EnsureName()
        {
            // Turns a null name into "" so the parameterless constructor never leaves name null.
            if (string.IsNullOrEmpty(name)) name = "";
        }

        public UnOptVarExpr(string name)
        {
            // EnsureName runs before the assignment, so the stored name is exactly the argument
            // passed in.
            EnsureName();
            this.name = name;
        }

        public override OptExprBase Copy()
        {
            return new UnOptVarExpr(name);
        }

        /// <summary>
        /// Binds the name to the first table that contains it, checked in the order numeric,
        /// string, object, and uses its position in that name array as the slot index into the
        /// matching value array. For example, with nn = {"a","b"} the name "b" becomes an
        /// OptNVarExpr on sn slot 1.
        /// </summary>
        public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
            IOptExpr Result;
            // A name present in both nn and ns is bound as numeric, because nn is checked first.
            if (nn.Contains(name))
                Result = new OptNVarExpr(sn, Array.IndexOf(nn, name));
            else
            if (ns.Contains(name))
                Result = new OptSVarExpr(ss, Array.IndexOf(ns, name));
            else
                Result = new OptOVarExpr(so, Array.IndexOf(no, name));
            return Result;
        }

        /// <summary>
        /// Same lookup as FixVarExprs, except that a name found in none of the three arrays yields
        /// a null literal.
        /// </summary>
        public override IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
        {
            IOptExpr Result;
            if (nn.Contains(name))
                Result = new OptNVarExpr(sn, Array.IndexOf(nn, name));
            else
            if (ns.Contains(name))
                Result = new OptSVarExpr(ss, Array.IndexOf(ns, name));
            else
            if (no.Contains(name))
                Result = new OptOVarExpr(so, Array.IndexOf(no, name));
            else
                Result = new OptNullLiteralExpr();
            return Result;
        }

        /// <summary>
        /// Substitutes oe for this node when the names match. The substitute is returned as is and
        /// is not copied, so several call sites can share one node.
        /// </summary>
        public override IOptExpr ReplaceVar(string vn, OptExprBase oe)
        {
            if (vn == name)
                return oe;
            else
                return this;
        }

        /// <summary>
        /// Infers the type of this variable from name sets: a* holds names known overall, g* and l*
        /// the global and local sets, each split into numeric, string and object. CB_N and CB_S say
        /// whether the context accepts a number or a string. For example, "x" only in aovn with
        /// CB_N true and CB_S false takes the numeric branch: NumChecks["x"] is set to null, and x
        /// moves from aovn to anvn, from lovn to lnvn and from govn to gnvn.
        /// </summary>
        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
        {
            // An object-typed name is treated as numeric only when the context rules out a string.
            if (anvn.Contains(name) || (aovn.Contains(name) && !CB_S))
            {
                // Опрделили как N
                if (!CB_N)
                    throw new ConflictingExprTypesException(null, null);

                // A name already seen as a string anywhere cannot also become numeric.
                if (asvn.Contains(name) || gsvn.Contains(name) || lsvn.Contains(name))
                    throw new ConflictingExprTypesException(null, null);

                // This test must come before aovn.Remove below, which would otherwise hide that
                // the name was object-typed.
                if (aovn.Contains(name) && !NumChecks.ContainsKey(name)) NumChecks[name] = null;

                lovn.Remove(name);
                lnvn.Add(name);
                if (aovn.Remove(name))
                    anvn.Add(name);
                // With no govn set, the name is always added to gnvn. Otherwise it is added only
                // if it was in govn.
                if (govn == null || govn.Remove(name))
                    gnvn.Add(name);
            }
            else
            if (asvn.Contains(name) || (aovn.Contains(name) && !CB_N))
            {
                // Опрделили как S
                if (!CB_S)
                    throw new ConflictingExprTypesException(null, null);

                if (anvn.Contains(name) || gnvn.Contains(name) || lnvn.Contains(name))
                    throw new ConflictingExprTypesException(null, null);

                // Mirror of the numeric branch: the check must run before aovn.Remove.
                if (aovn.Contains(name) && !StrChecks.ContainsKey(name)) StrChecks[name] = null;

                lovn.Remove(name);
                lsvn.Add(name);
                if (aovn.Remove(name))
                    asvn.Add(name);
                if (govn == null || govn.Remove(name))
                    gsvn.Add(name);
            }
            else
            // Вышестоящие через UnOptions-ы как N или S:
            if (aovn.Contains(name))
            {
                // With both types still possible, the name stays object-typed locally, unless a
                // local numeric or string type was already given.
                if (!(lnvn.Contains(name) || lsvn.Contains(name)))
                    lovn.Add(name);
            }
        }

        public override bool IsSame(IOptExpr oe)
        {
            var other = oe as UnOptVarExpr;
            return other != null && other.name == name;
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            // Ignores the name arrays and always shows the raw name, because this node has no slot
            // index.
            return string.Format("(%UnFixed+{0})", name);
        }

        protected internal UnOptVarExpr()
        {
            EnsureName();
        }

        public void SetWrapper(OptExprWrapper wrapper)
        {
            base.SetWrapper(wrapper);
        }
    }

    /// <summary>
    /// Numeric variable bound to slot id of the shared double array. Calc copies that slot into
    /// res, so values written into the array are picked up by the next calculation.
    /// </summary>
    public sealed class OptNVarExpr : OptNExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
    {
        public double[] source;
        public int id;

        public void Calc()
        {
            res = source[id];
        }

        public OptNVarExpr(double[] source, int id)
        {
            this.source = source;
            this.id = id;
        }

        public override OptExprBase Copy()
        {
            // The copy shares the same source array reference.
            return new OptNVarExpr(source, id);
        }

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
            // Turns the node back into a named variable, taking the name from nn at this slot and
            // marking it definitely numeric.
            return OptExprBase.AsDefinitelyNumExpr(new UnOptVarExpr(nn[id]), null);
        }

        public override bool IsSame(IOptExpr oe)
        {
            var other = oe as OptNVarExpr;
            // Compares slot indices only, not source arrays.
            return other != null && other.id == id;
        }

        public override IEnumerable<Action> GetCalc()
        {
            return new Action[] { Calc };
        }

        public override void Save(BinaryWriter bw)
        {
            // Tag 6 marks a variable node and 1 its numeric kind. BinaryWriter then writes id as
            // four bytes.
            bw.Write((byte)6);
            bw.Write((byte)1);
            bw.Write(id);
        }

        /// <summary>
        /// Reads only the index, so the caller must already have consumed the two tag bytes written
        /// by Save. The source array is supplied by the caller, not read from the stream.
        /// </summary>
        public OptNVarExpr(BinaryReader br, double[] nv)
        {
            source = nv;
            id = br.ReadInt32();
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            // Uses the variable's name when a name array is given, otherwise the placeholder
            // "(%Fixed+id)".
            return nvn != null ? nvn[id] : string.Format("(%Fixed+{0})", id);
        }

        protected internal OptNVarExpr()
        {
        }

        public void SetWrapper(OptExprWrapper wrapper)
        {
            base.SetWrapper(wrapper);
        }
    }

    /// <summary>
    /// String counterpart of OptNVarExpr, reading slot id of a shared string array into res.
    /// </summary>
    public sealed class OptSVarExpr : OptSExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
    {
        public string[] source;
        public int id;

        public void Calc()
        {
            res = source[id];
        }

        public OptSVarExpr(string[] source, int id)
        {
            this.source = source;
            this.id = id;
        }

        public override OptExprBase Copy()
        {
            return new OptSVarExpr(source, id);
        }

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
            // Rebuilds the named variable from ns and marks it string-typed.
            return OptExprBase.AsStrExpr(new UnOptVarExpr(ns[id]));
        }

        public override bool IsSame(IOptExpr oe)
        {
            var other = oe as OptSVarExpr;
            return other != null && other.id == id;
        }

        public override IEnumerable<Action> GetCalc()
        {
            return new Action[] { Calc };
        }

        public override void Save(BinaryWriter bw)
        {
            // Tag 6 then kind 2 for a string variable, then the index.
            bw.Write((byte)6);
            bw.Write((byte)2);
            bw.Write(id);
        }

        public OptSVarExpr(BinaryReader br, string[] sv)
        {
            source = sv;
            id = br.ReadInt32();
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            return svn != null ? svn[id] : string.Format("(%Fixed+{0})", id);
        }

        protected internal OptSVarExpr()
        {
        }

        public void SetWrapper(OptExprWrapper wrapper)
        {
            base.SetWrapper(wrapper);
        }
    }

    /// <summary>
    /// Object counterpart of OptNVarExpr, reading an untyped slot.
    /// </summary>
    public sealed class OptOVarExpr : OptOExprBase, IOptVarExpr, IOptSimpleExpr, IOptExpr
    {
        public object[] source;
        public int id;

        public void Calc()
        {
            res = source[id];
        }

        public OptOVarExpr(object[] source, int id)
        {
            this.source = source;
            this.id = id;
        }

        public override OptExprBase Copy()
        {
            return new OptOVarExpr(source, id);
        }

        public override IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
        {
            // Object variables return a plain UnOptVarExpr, which is itself object-typed, so no
            // type marker is added.
            return new UnOptVarExpr(no[id]);
        }

        public override bool IsSame(IOptExpr oe)
        {
            var other = oe as OptOVarExpr;
            return other != null && other.id == id;
        }

        public override IEnumerable<Action> GetCalc()
        {
            return new Action[] { Calc };
        }

        public override void Save(BinaryWriter bw)
        {
            // Tag 6 then kind 3 for an object variable, then the index.
            bw.Write((byte)6);
            bw.Write((byte)3);
            bw.Write(id);
        }

        public OptOVarExpr(BinaryReader br, object[] ov)
        {
            source = ov;
            id = br.ReadInt32();
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            return ovn != null ? ovn[id] : string.Format("(%Fixed+{0})", id);
        }

        protected internal OptOVarExpr()
        {
        }

        public void SetWrapper(OptExprWrapper wrapper)
        {
            base.SetWrapper(wrapper);
        }
    }

    /// <summary>
    /// Wrapper whose root is known to be numeric, so CalcN can return a double without boxing.
    /// </summary>
    public sealed class OptNExprWrapper : OptExprWrapper
    {
        public OptNExprBase Main;

        public override OptExprBase GetMain()
        {
            return Main;
        }

        public override void SetMain(OptExprBase Main)
        {
            // The cast throws InvalidCastException if a non-numeric node is passed.
            this.Main = (OptNExprBase)Main;
        }

        /// <summary>
        /// Deep-copies the root and then points the copy's wrapper link at the new wrapper. Without
        /// SetWrapper, the copy would still refer to this wrapper.
        /// </summary>
        protected internal override OptExprWrapper GetNewInst()
        {
            var Result = new OptNExprWrapper();
            Result.Main = (OptNExprBase)Main.Copy();
            Result.Main.SetWrapper(Result);
            return Result;
        }

        public double CalcN(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            // StartCalc must run before reading res, which otherwise holds the result of the
            // previous run.
            StartCalc(n_vars, s_vars);
            return Main.res;
        }

        public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            return CalcN(n_vars, s_vars);
        }

        public OptNExprWrapper(OptNExprBase Main)
        {
            this.Main = Main;
        }

        protected internal OptNExprWrapper()
        {
        }
    }

    /// <summary>
    /// String counterpart of OptNExprWrapper.
    /// </summary>
    public sealed class OptSExprWrapper : OptExprWrapper
    {
        public OptSExprBase Main;

        public override OptExprBase GetMain()
        {
            return Main;
        }

        public override void SetMain(OptExprBase Main)
        {
            this.Main = (OptSExprBase)Main;
        }

        protected internal override OptExprWrapper GetNewInst()
        {
            var Result = new OptSExprWrapper();
            Result.Main = (OptSExprBase)Main.Copy();
            Result.Main.SetWrapper(Result);
            return Result;
        }

        public string CalcS(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            StartCalc(n_vars, s_vars);
            return Main.res;
        }

        public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            return CalcS(n_vars, s_vars);
        }

        public OptSExprWrapper(OptSExprBase Main)
        {
            this.Main = Main;
        }

        protected internal OptSExprWrapper()
        {
        }
    }

    /// <summary>
    /// Wrapper for a root of any type. Main is typed OptExprBase, so SetMain accepts any node, and
    /// Calc reads the result through GetRes.
    /// </summary>
    public sealed class OptOExprWrapper : OptExprWrapper
    {
        public OptExprBase Main;

        public override OptExprBase GetMain()
        {
            return Main;
        }

        public override void SetMain(OptExprBase Main)
        {
            this.Main = Main;
        }

        protected internal override OptExprWrapper GetNewInst()
        {
            var Result = new OptOExprWrapper();
            Result.Main = Main.Copy();
            Result.Main.SetWrapper(Result);
            return Result;
        }

        public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
        {
            StartCalc(n_vars, s_vars);
            return Main.GetRes();
        }

        public OptOExprWrapper(OptOExprBase Main)
        {
            this.Main = Main;
        }

        protected internal OptOExprWrapper()
        {
        }
    }
}
