using System; //for IntPtr
using System.Runtime.InteropServices; //for StructLayout

namespace ExprParser {
    /// <summary>
    /// Holds the three name arrays so Optimize can be passed as a one-argument delegate.
    /// </summary>
    public class OptimizeContext
    {
        #pragma warning disable
public string[] NumVarNames ;
#pragma warning restore
#pragma warning disable
public string[] StrVarNames ;
#pragma warning restore
#pragma warning disable
public string[] ObjVarNames ;
#pragma warning restore
public void Initialize() {
}

public OptimizeContext(string[] _nvn, string[] _svn, string[] _ovn) {
Initialize();
this.NumVarNames=_nvn;
this.StrVarNames=_svn;
this.ObjVarNames=_ovn;
}

public IOptExpr OptimizeExpr(IOptExpr expr) {
return expr.Optimize(this.NumVarNames, this.StrVarNames, this.ObjVarNames);
}
protected internal OptimizeContext() {
Initialize();
}


    }
    }
