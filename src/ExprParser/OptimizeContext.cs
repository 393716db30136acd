/*
 * Keeps the three variable-name arrays so that any expression can be optimized with one call that
 * passes them to its Optimize.
 */
namespace ExprParser {
    public class OptimizeContext
    {
public string[] NumVarNames ;
public string[] StrVarNames ;
public string[] ObjVarNames ;

public OptimizeContext(string[] _nvn, string[] _svn, string[] _ovn) {
this.NumVarNames=_nvn;
this.StrVarNames=_svn;
this.ObjVarNames=_ovn;
}

public IOptExpr OptimizeExpr(IOptExpr expr) {
return expr.Optimize(this.NumVarNames, this.StrVarNames, this.ObjVarNames);
}
protected internal OptimizeContext() {
}


    }
    }
