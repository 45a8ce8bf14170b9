/*
 * Evaluates arithmetic, comparison and logical expressions over floats. Parse tokenises the input
 * with one regex, rewrites unary minus as "-1 *" and marks a word followed by "(" as a function
 * call. It then reorders the tokens into a postfix stack with a shunting-yard pass. Calc(Stack)
 * replays that stack, reading values and calling functions registered through AddProp and AddFunc,
 * with names matched case-insensitively. Comparisons and logic yield 1 or 0, and any nonzero
 * operand counts as true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;


public class Parser
{
    #region enums and delegates

    public enum TreeType : byte
    {
        None,
        Numeric,
        Operator,
        Property,
        Function,
        Start,
        End,
        Comma
    }
    public enum Operator : byte
    {
        None = 0,
        Start = 1,
        End = 2,

        And = 11,
        Or = 12,

        Eq = 21,
        NEq = 22,

        GEq = 31,
        LEq = 32,
        G = 33,
        L = 34,

        Plus = 41,
        Sub = 42,

        Mod = 51,
        Multi = 52,
        Div = 53
    }

    public delegate float Func0();
    public delegate float FuncN(params float[] fvalf);
    private static Regex _treg;
    /// <summary>
    /// Group index of the combined operator alternation, set when treg is first built. Parse reads
    /// treg before using it, so the index is already filled in.
    /// </summary>
    private static int ops_length = 0;


    #endregion



    #region properties

    private static Regex treg
    {
        get
        {
            if (_treg == null)
            {
                // This order fixes the capture group numbers: "(" is group 1, ")" 2, "-" 3, "," 4,
                // the operator alternation 5, then whitespace 6, number 7 and word 8.
                List<string> operand_list = new List<string>();
                operand_list.Add(@"\(");
                operand_list.Add(@"\)");
                operand_list.Add("\\-");
                operand_list.Add("\\,");

                List<string> operator_list = new List<string>();
                operator_list.Add("&&");
                operator_list.Add("\\|\\|");

                operator_list.Add("<=");
                operator_list.Add(">=");
                operator_list.Add("!=");
                operator_list.Add("==");
                // Two-character operators are listed ahead of this class so "<=" is not split into
                // "<" and "=".
                operator_list.Add("[<>%/]");

                operator_list.Add("\\+");
                operator_list.Add("\\*");

                ops_length = operand_list.Count + 1;

                StringBuilder reg_str = new StringBuilder();
                foreach (var str in operand_list)
                {
                    reg_str.Append("(");
                    reg_str.Append(str);
                    reg_str.Append(")|");
                }
                reg_str.Append("(");
                int i = 0;
                foreach (var str in operator_list)
                {
                    reg_str.Append(str);
                    if (++i != operator_list.Count)
                    {
                        reg_str.Append("|");
                    }
                }
                reg_str.Append(")|");

                // Characters that match no group, such as a lone "=" or "!", are skipped by
                // Matches and never become tokens.
                _treg = new Regex(@"(?:" + reg_str + @"(\s+)|([\d\.]+)|([\w]+))");
            }
            return _treg;
        }
    }

    public struct StackVal
    {
        public float fval;
        public string val;
        public TreeType val_type;
        public Operator ope;

        private StackVal(float fval)
        {
            this.fval = fval;
            this.val = null;
            this.val_type = TreeType.None;
            this.ope = Operator.None;
        }

        public static StackVal Numeric(float fval)
        {
            var sv = new StackVal(fval);
            sv.val_type = TreeType.Numeric;

            return sv;
        }

        public static StackVal ParseNumeric(string val)
        {
            // Parsed with the invariant culture, so "." is the decimal point everywhere. A run
            // like "1.2.3" matches the number pattern, but float.Parse throws FormatException on
            // it.
            var sv = new StackVal(float.Parse(val, System.Globalization.CultureInfo.InvariantCulture));
            sv.val_type = TreeType.Numeric;

            return sv;
        }

        /// <summary>
        /// "&lt;=" maps to GEq and "&gt;=" to LEq, which Calc evaluates as lval &lt;= rval and lval
        /// &gt;= rval, so the pair gives the usual comparison. An unknown string leaves ope None,
        /// grade 0.
        /// </summary>
        public static StackVal ParseOperator(string ope)
        {
            var sv = new StackVal(0);
            sv.val_type = TreeType.Operator;
            sv.val = ope;

            switch (ope)
            {
                case "+": sv.ope = Operator.Plus; break;
                case "-": sv.ope = Operator.Sub; break;
                case "*": sv.ope = Operator.Multi; break;
                case "/": sv.ope = Operator.Div; break;
                case "==": sv.ope = Operator.Eq; break;
                case "!=": sv.ope = Operator.NEq; break;
                case "<=": sv.ope = Operator.GEq; break;
                case ">=": sv.ope = Operator.LEq; break;
                case "<": sv.ope = Operator.G; break;
                case ">": sv.ope = Operator.L; break;
                case "%": sv.ope = Operator.Mod; break;
                case "&&": sv.ope = Operator.And; break;
                case "||": sv.ope = Operator.Or; break;
            }

            return sv;
        }

        public static StackVal ParseProperty(string prop)
        {
            var sv = new StackVal(0);
            sv.val_type = TreeType.Property;
            sv.val = prop;

            return sv;
        }

        public static StackVal ParseFunction(string func)
        {
            var sv = new StackVal(0);
            sv.val_type = TreeType.Function;
            sv.val = func;

            return sv;
        }

        public static StackVal ParseComma(string comma)
        {
            var sv = new StackVal(0);
            sv.val_type = TreeType.Comma;
            sv.val = comma;

            return sv;
        }

        public static StackVal ParseBracket(string bracket)
        {
            var sv = new StackVal(0);
            if (bracket == "(")
            {
                sv.val_type = TreeType.Start;
                sv.ope = Operator.Start;
            }
            else
            {
                sv.val_type = TreeType.End;
                sv.ope = Operator.End;
            }
            sv.val = bracket;

            return sv;
        }

        public override string ToString()
        {
            switch (val_type)
            {
                case TreeType.Numeric:
                    return fval.ToString();
                case TreeType.Operator:
                    return val;
                case TreeType.Function:
                    return val + "()";
                default:
                    return val;
            }
        }

        /// <summary>
        /// Non-numeric values read as 1; Calc(Stack) calls this only on numbers.
        /// </summary>
        public float ToFloat()
        {
            switch (val_type)
            {
                case TreeType.Numeric:
                    return fval;
            }

            return 1;
        }

        /// <summary>
        /// lval is the left operand in source order. Division by zero follows float rules and gives
        /// infinity or NaN instead of throwing.
        /// </summary>
        public static float Calc(float lval, float rval, StackVal ope)
        {
            switch (ope.ope)
            {
                case Operator.Plus:
                    return lval + rval;

                case Operator.Sub:
                    return lval - rval;

                case Operator.Multi:
                    return lval * rval;

                case Operator.Div:
                    return lval / rval;

                case Operator.Eq:
                    return (lval == rval) ? 1 : 0;

                case Operator.NEq:
                    return (lval != rval) ? 1 : 0;

                case Operator.GEq:
                    return (lval <= rval) ? 1 : 0;

                case Operator.LEq:
                    return (lval >= rval) ? 1 : 0;

                case Operator.G:
                    return (lval < rval) ? 1 : 0;

                case Operator.L:
                    return (lval > rval) ? 1 : 0;

                case Operator.Mod:
                    return lval % rval;

                case Operator.And:
                    return (lval != 0 && rval != 0) ? 1 : 0;

                case Operator.Or:
                    return (lval != 0 || rval != 0) ? 1 : 0;

            }

            return 0;
        }
    }

    #endregion

    #region variables

    private Dictionary<string, FuncN> funcs = new Dictionary<string, FuncN>();
    private Dictionary<string, float> props = new Dictionary<string, float>();
    private Dictionary<string, Func0> dprops = new Dictionary<string, Func0>();

    #endregion




    #region methods

    public float Calc(string str)
    {
        return Calc(Parse(str));
    }

    /// <summary>
    /// Names are lowered on insert and on lookup, so "Max" and "max" share one entry; a later add
    /// replaces the earlier one.
    /// </summary>
    public void AddFunc(string func_name, FuncN func)
    {
        funcs[func_name.ToLower()] = func;
    }

    public float CallFunc(string func_name, float[] fvalf)
    {
        // Uses the dictionary indexer, so an unregistered name throws KeyNotFoundException,
        // whereas Calc(Stack) pushes 0 for it.
        return funcs[func_name.ToLower()](fvalf);
    }

    public void AddProp(string prop_name, float val)
    {
        props[prop_name.ToLower()] = val;
    }

    /// <summary>
    /// Stored apart from fixed values. Calc(Stack) checks fixed values first, so a name in both
    /// reads the fixed one.
    /// </summary>
    public void AddProp(string prop_name, Func0 func)
    {
        dprops[prop_name.ToLower()] = func;
    }

    public Stack<StackVal> Parse(string str)
    {
        List<TreeType> types = new List<TreeType>();
        List<string> vals = new List<string>();

        // last_add_ope is the index of the word just added, or -1; it lets a following "(" turn
        // that word into a function. last_add_val is 0 or more when the previous token was an
        // operator, "(" or ",", which makes a following "-" unary. It starts at 0, so a leading
        // "-" is unary.
        int last_add_ope = -1;
        int last_add_val = 0;

        MatchCollection mc = treg.Matches(str);
        foreach (Match m in mc)
        {
            // Whitespace clears last_add_ope, so in "f (x)" f stays a property and "(" becomes an
            // ordinary bracket.
            if (m.Groups[ops_length + 1].Success)
            {
                last_add_ope = -1;
                continue;
            }

            if (m.Groups[ops_length + 3].Success)
            {
                //文字列 プロパティだったり関数だったり　値が連続するひとつのもの
                if (0 <= last_add_ope)
                {
                    // A word directly after a word is appended to it; any token in between starts
                    // a new one.
                    vals[last_add_ope] += m.Value;
                }
                else
                {
                    last_add_ope = vals.Count;
                    vals.Add(m.Value);
                    types.Add(TreeType.Property);
                }
                last_add_val = -1;

                continue;
            }

            if (m.Groups[ops_length + 2].Success)
            {
                //数値
                vals.Add(m.Value);
                types.Add(TreeType.Numeric);
                last_add_ope = -1;
                last_add_val = -1;

                continue;
            }

            if (m.Groups[1].Success)
            {
                //関数呼び出し　次に(が来ない場合はプロパティ
                if (0 <= last_add_ope)
                {
                    // The "(" itself is not stored. The Function token stands in for it, so ")"
                    // later pops back to the function.
                    types[last_add_ope] = TreeType.Function;
                }
                else
                {
                    vals.Add(m.Value);
                    types.Add(TreeType.Start);
                }

                last_add_ope = -1;
                last_add_val = vals.Count - 1;

                continue;
            }

            if (m.Groups[2].Success)
            {
                //()
                vals.Add(m.Value);
                types.Add((m.Value == "(") ? TreeType.Start : TreeType.End);

                last_add_ope = -1;
                last_add_val = -1;

                continue;
            }

            if (m.Groups[3].Success)
            {
                //-

                if (0 <= last_add_val)
                {
                    //前が演算子か先頭か(か,だから-1のかける演算子
                    vals.Add("-1");
                    types.Add(TreeType.Numeric);

                    last_add_val = vals.Count;
                    vals.Add("*");
                    types.Add(TreeType.Operator);

                }
                else
                {
                    last_add_val = vals.Count;
                    vals.Add(m.Value);
                    types.Add(TreeType.Operator);
                }


                last_add_ope = -1;

                continue;
            }
            if (m.Groups[4].Success)
            {
                //,
                vals.Add(m.Value);
                types.Add(TreeType.Comma);
                last_add_ope = -1;
                last_add_val = vals.Count - 1;

                continue;
            }


            //もうそれ以外は演算子
            last_add_val = vals.Count;
            vals.Add(m.Value);
            types.Add(TreeType.Operator);
            last_add_ope = -1;
        }

        #region 見本から構文木に変換

        // Shunting-yard pass: numbers and properties go straight to results, while operators,
        // functions, "(" and "," wait on opes. An operator's grade is its enum value divided by
        // 10: && and || are 1, == and != 2, ordering comparisons 3, + and - 4, and * / % 5.
        // Brackets, functions and unknown operators are 0.
        Stack<StackVal> opes = new Stack<StackVal>();
        Stack<StackVal> results = new Stack<StackVal>();
        for (int i = 0; i < vals.Count; i++)
        {
            var val = vals[i];
            var val_type = types[i];

            switch (val_type)
            {
                case TreeType.Numeric:
                    var nval = StackVal.ParseNumeric(val);
                    results.Push(nval);
                    break;
                case TreeType.Operator:
                    var ope = StackVal.ParseOperator(val);
                    int nval_grade = (byte)ope.ope / 10;
                    bool grade_change = false;
                    if (0 < opes.Count)
                    {
                        var last = opes.Peek();
                        //-1のかける演算子は前の演算子より先に計算する
                        if (nval_grade <= (byte)last.ope / 10 && vals[i - 1] != "-1")
                        {
                            grade_change = true;
                        }
                    }

                    if (grade_change)
                    {
                        while (0 < opes.Count)
                        {
                            // Popping stops at a function, "(" or comma, since those are not
                            // operators.
                            if (opes.Peek().val_type != TreeType.Operator || (byte)opes.Peek().ope / 10 < nval_grade)
                            {
                                break;
                            }

                            results.Push(opes.Pop());
                        }
                    }
                    opes.Push(ope);
                    break;
                case TreeType.Property:
                    var prop = StackVal.ParseProperty(val);
                    results.Push(prop);
                    break;
                case TreeType.Function:
                    var func = StackVal.ParseFunction(val);
                    opes.Push(func);
                    break;
                case TreeType.Start:
                    var start = StackVal.ParseBracket(val);
                    opes.Push(start);
                    break;
                case TreeType.End:
                    var end = StackVal.ParseBracket(val);

                    // A ")" flushes pending operators and commas into results. It stops at "(",
                    // which is dropped, or at a function, which is emitted. In "f()" the function
                    // token sits just before ")", so fval -1 marks zero arguments.
                    while (0 < opes.Count)
                    {
                        var top = opes.Pop();
                        if (top.val_type == TreeType.Function)
                        {
                            if (types[i - 1] == TreeType.Function) top.fval = -1; //引数なし
                            results.Push(top);
                            break;
                        }
                        else if (top.val_type == TreeType.Start)
                        {
                            break;
                        }
                        else
                        {
                            results.Push(top);
                        }
                    }
                    break;
                case TreeType.Comma:
                    var comma = StackVal.ParseComma(val);
                    // A comma flushes the current argument's operators, then waits on opes above
                    // the function or "(". The commas reach results when ")" flushes them, just
                    // before the function.
                    while (0 < opes.Count)
                    {
                        if (opes.Peek().val_type == TreeType.Function || opes.Peek().val_type == TreeType.Start || opes.Peek().val_type == TreeType.Comma)
                        {
                            break;
                        }

                        results.Push(opes.Pop());
                    }

                    opes.Push(comma);
                    break;
            }
        }
        while (0 < opes.Count)
        {
            results.Push(opes.Pop());
        }
        #endregion

        // The returned stack holds postfix order from bottom to top; its top is the last token to
        // evaluate.
        return results;
    }

    public float Calc(Stack<StackVal> vals)
    {
        int l = vals.Count;
        var reverse_vals = new StackVal[l];
        int j = 1;
        // Stack enumeration runs top to bottom, so filling from the end restores postfix order.
        // For "max(1,2)" the array is 1, 2, ",", max.
        foreach (var val in vals)
        {
            reverse_vals[l - j] = val;
            j++;
        }

        // Counts commas seen since the last function call; a function takes comma + 1 arguments
        // and then resets it. With "max(1,2)", comma is 1 and fvals becomes [1, 2].
        int comma = 0;

        Stack<float> temp = new Stack<float>();
        foreach (var val in reverse_vals)
        {
            switch(val.val_type)
            {
                case TreeType.Numeric:
                    temp.Push(val.ToFloat());
                    break;
                case TreeType.Comma:
                    comma++;
                    break;
                // A name in neither dictionary pushes nothing, so the operator or function that
                // uses it pops another value or falls back to its default.
                case TreeType.Property:
                    float prop_val = 0;
                    if (props.TryGetValue(val.val.ToLower(), out prop_val))
                    {
                        temp.Push(prop_val);
                    }
                    else
                    {
                        Func0 get_func = null;
                        if (dprops.TryGetValue(val.val.ToLower(), out get_func))
                        {
                            temp.Push(get_func());
                        }
                    }
                    break;

                case TreeType.Function:
                    // fval -1 marks "f()"; comma -1 then gives an empty argument array.
                    if (val.fval < 0) comma = -1;
                    float[] fvals = new float[comma + 1];
                    for (int i = 0; i <= comma; i++)
                    {
                        // Filled from the end because the last argument is on top.
                        fvals[comma - i] = temp.Pop();
                    }
                    FuncN func = null;
                    if (funcs.TryGetValue(val.val.ToLower(), out func))
                    {
                        temp.Push(func(fvals));
                    }
                    else
                    {
                        //関数がないことにする
                        temp.Push(0);
                    }
                    comma = 0;
                    break;

                case TreeType.Operator:
                    float lval = 0;
                    float rval = 0;

                    // A missing operand reads as 0. The first pop is the right operand, so the
                    // arguments to StackVal.Calc are swapped back: for "5-2", lval is 2, rval is
                    // 5, and Calc(5, 2) returns 3.
                    if (0 < temp.Count)
                        lval = temp.Pop();
                    if (0 < temp.Count)
                        rval = temp.Pop();

                    temp.Push(StackVal.Calc(rval, lval, val));

                    break;

            }
        }
        // An expression that leaves nothing on the stack, such as an empty string, makes Pop throw
        // InvalidOperationException.
        return temp.Pop();
    }

    #endregion
}
