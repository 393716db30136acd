/*
 * Represents a run of statements, with an optional continuation block in next. It also provides
 * enumerators over the run's block references and over the chain of statements. Seal flattens
 * every statement's GetCalc delegates into one Execute action, which reflects Statements only as
 * of the last Seal. Save writes the statements and then the continuation as -1 (none), as -2
 * followed by an inline unlabeled block, or as the index of a labeled block in the script's
 * Blocks. Load reads this layout against an array indexed the same way and seals at the end.
 * ToString renders the block and its unlabeled continuations as text, and closes with a Return or
 * Jump line when needed.
 */
using ExprParser;
using PABCSystem_implementation______;
using StmParser_implementation______;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StmParser
{
    public sealed class StmBlock
    {
        /// <summary>
        /// Saved first, and rendered as a leading "!StartPos [Const]" line.
        /// </summary>
        public bool StartPos;
        public List<StmBase> Statements;
        /// <summary>
        /// An unlabeled next is treated as part of this block by Save and ToString; a labeled one
        /// is a separate target.
        /// </summary>
        public StmBlock next;
        /// <summary>
        /// Null until Seal runs.
        /// </summary>
        public System.Action<ExecutingContext> Execute;
        public string fname;
        /// <summary>
        /// "" marks an unlabeled inline continuation.
        /// </summary>
        public string Label;
        public Script OwnerScript;

        public StmBlock(Script scr)
        {
            InitFields();
            this.OwnerScript = scr;
        }

        // UNSERIALIZABLE PART
        public IEnumerable<StmBlockRef> GetAllFRefs()
        {
            // Enumeration is lazy and reads Statements at iteration time.
            var res = new FileRefBlockEnumerator();
            res.Block = this;
            return res;
        }
        public IEnumerable<StmBase> EnumrNextStms()
        {
            var res = new StmBaseEnumerator();
            res.Start = this;
            return res;
        }
        /// <summary>
        /// Fallback so that Execute is never null after Seal.
        /// </summary>
        internal static void _EmptyBlockExecute(ExecutingContext ec)
        { }
        public void Seal()
        {
            foreach(var st in Statements)
                st.ResetExprDelegats();
            // Delegate.Combine returns null for an empty array and otherwise invokes its parts in
            // order. For example, statements yielding [a, b] and [c] run a, b, c.
            Execute = System.Delegate.Combine(Statements.SelectMany<StmBase, System.Action<ExecutingContext>>(GetStmCalcs).Cast<System.Delegate>().ToArray()) as System.Action<ExecutingContext>;
            
            if(Execute == null)
                Execute = _EmptyBlockExecute;
        }
        // END UNSERIALIZABLE PART

        // SERIALIZER PART
        
        public void Save(BinaryWriter bw)
        {
            bw.Write(StartPos);
            bw.Write(Statements.Count);
            foreach(var s in Statements)
                s.Save(bw);
            // The continuation marker must match what Load expects: -1 for none, -2 for an inline
            // block, or an index of 0 or more.
            if(next == null)
                bw.Write(-1);
            else if(next.Label == "")
            {
                bw.Write(-2);
                next.Save(bw);
            }
            else next.SaveId(bw);
        }
        
        public void SaveId(BinaryWriter bw)
        {
            // Writes this block's position in Blocks.Values as numbered by Numerate(0). First
            // throws if the block is not there. Load resolves the position through bls, so the two
            // orders must agree.
            bw.Write(OwnerScript.Blocks.Values.Numerate(0).Where(a => a.Item2 == this).First().Item1);
        }
        
        public void Load(BinaryReader br, StmBlock[] bls)
        {
            StartPos = br.ReadBoolean();
            int count = br.ReadInt32();
            Statements = new List<StmBase>(count);
            for(int i=0,l=count-1;i<=l;i++)
            {
                var s = StmBase.Load(br,bls);
                // StmBase.Load does not set these fields, so the owning block sets them here.
                s.Block = this;
                s.OwnerScript = OwnerScript;
                Statements.Add(s);
            }
            // Reads the continuation marker written by Save.
            int n = br.ReadInt32();
            if(n != -1)
            {
                if(n == -2)
                {
                    next = new StmBlock(OwnerScript);
                    // An inline continuation has no label of its own and takes the file name of
                    // the block it follows, before its own continuation copies it.
                    next.fname = fname;
                    next.Load(br,bls);
                }
                else if(n >= 0 && n < bls.Length)
                    next = bls[n];
                else
                    throw new InvalidStmBlIdException(n, bls.Length);
            }
            // Seals last, once every statement is loaded. An inline continuation has already
            // sealed itself in its own Load.
            Seal();
        }
        
        public void InitFields()
        {
            StartPos = false;
            Statements = new List<StmBase>();
            // Keeps existing names when called again, but turns null into "".
            if(string.IsNullOrEmpty(fname))
                fname = "";
            if(string.IsNullOrEmpty(Label))
                Label = "";
        }
        // END SERIALIZER PART
        
        // HELPER FUNCTIONS
        public string GetBodyString()
        {
            return (StartPos ? "!StartPos [Const]\n" : "") + Statements.JoinIntoString("\n");
        }
        // END HELPER FUNCTIONS
        
        public override string ToString()
        {
            // Walks this block and its unlabeled continuations, and remembers the last statement
            // of the last non-empty block.
            var sb = new StringBuilder();
            StmBase last = default;
            var bl = this;
            do
            {
                sb.Append(bl.GetBodyString());
                if(bl.Statements.Count != 0)
                {
                    sb.Append("\n");
                    last = bl.Statements[bl.Statements.Count - 1];
                }
                bl = bl.next;
                // A labeled block is not printed inline; it becomes the Jump target below.
                if(bl == null || bl.Label != "") break;
            } while(true);
            
            // The transfer line is appended unless the last statement is a context jump that is
            // not a call. If every block is empty, last is null and not an IContextJumpOper, so
            // the line is appended. No next gives "Return [Const]", and a labeled next gives a
            // Jump with its path relative to main_path.
            if(last is ICallOper || last is not IContextJumpOper)
            {
                if(bl == null)
                    sb.Append("Return [Const]");
                else
                    sb.Append($"Jump \"{Script.GetRelativePath(OwnerScript.main_path, bl.fname + bl.Label)}\" [Const]");
                sb.Append("\n");
            }
            
            return sb.ToString();
        }
        
        /// <summary>
        /// Leaves OwnerScript null.
        /// </summary>
        protected internal StmBlock()
        {
            InitFields();
        }
        
        protected internal IEnumerable<System.Action<ExecutingContext>> GetStmCalcs(StmBase stm)
        {
            return stm.GetCalc();
        }
    }

    /// <summary>
    /// The block references of every statement of Block that refers to blocks, in statement order.
    /// </summary>
    public sealed class FileRefBlockEnumerator : IEnumerable<StmBlockRef>
    {
        /// <summary>
        /// Must be set before enumerating.
        /// </summary>
        public StmBlock Block;

        public IEnumerator<StmBlockRef> GetEnumerator()
        {
            foreach(var stm in Block.Statements)
                if(stm is IFileRefStm frs)
                    foreach(var r in frs.GetRefs())
                        yield return r;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The statements of Start, then of Start.next, and so on until a block has no next.
    /// </summary>
    public sealed class StmBaseEnumerator : IEnumerable<StmBase>
    {
        public StmBlock Start;

        public IEnumerator<StmBase> GetEnumerator()
        {
            // Follows next regardless of Label, unlike ToString, so a chain that loops back never
            // ends.
            for(var b = Start; b != null; b = b.next)
                foreach(var stm in b.Statements)
                    yield return stm;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
