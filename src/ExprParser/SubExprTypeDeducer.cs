using System; //for IntPtr
using System.Runtime.InteropServices; //for StructLayout
using System.Collections.Generic;

namespace ExprParser {
    /// <summary>
    /// Same shape as TypeDeductionContext; each child gets numeric-only deduction flags.
    /// </summary>
    public class SubExprTypeDeducer
    {
        #pragma warning disable
public System.Collections.Generic.HashSet<string> anvn ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.HashSet<string> ArrayStrVars ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.HashSet<string> ArrayObjVars ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.HashSet<string> GlobalNumVars ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.HashSet<string> GlobalStrVars ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.HashSet<string> GlobalObjVars ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.HashSet<string> LocalNumVars ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.HashSet<string> LocalStrVars ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.HashSet<string> lovn ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.Dictionary<string,ExprContextArea> NumChecks ;
#pragma warning restore
#pragma warning disable
public System.Collections.Generic.Dictionary<string,ExprContextArea> StrChecks ;
#pragma warning restore
public void Initialize() {
}

public SubExprTypeDeducer(System.Collections.Generic.HashSet<string> _anvn, System.Collections.Generic.HashSet<string> _asvn, System.Collections.Generic.HashSet<string> _aovn, System.Collections.Generic.HashSet<string> _gnvn, System.Collections.Generic.HashSet<string> _gsvn, System.Collections.Generic.HashSet<string> _govn, System.Collections.Generic.HashSet<string> _lnvn, System.Collections.Generic.HashSet<string> _lsvn, System.Collections.Generic.HashSet<string> _lovn, System.Collections.Generic.Dictionary<string,ExprContextArea> _NumChecks, System.Collections.Generic.Dictionary<string,ExprContextArea> _StrChecks) {
Initialize();
this.anvn=_anvn;
this.ArrayStrVars=_asvn;
this.ArrayObjVars=_aovn;
this.GlobalNumVars=_gnvn;
this.GlobalStrVars=_gsvn;
this.GlobalObjVars=_govn;
this.LocalNumVars=_lnvn;
this.LocalStrVars=_lsvn;
this.lovn=_lovn;
this.NumChecks=_NumChecks;
this.StrChecks=_StrChecks;
}

/// <summary>
/// Passes true for numbers and false for strings, so any child that must be a string fails
/// deduction.
/// </summary>
public void DeduceEachSubExpr(IOptExpr expr) {
expr.DeduseVarsTypes(this.anvn, this.ArrayStrVars, this.ArrayObjVars, this.GlobalNumVars, this.GlobalStrVars, this.GlobalObjVars, this.LocalNumVars, this.LocalStrVars, this.lovn, true, false, this.NumChecks, this.StrChecks);
}
protected internal SubExprTypeDeducer() {
Initialize();
}


    }
    }
