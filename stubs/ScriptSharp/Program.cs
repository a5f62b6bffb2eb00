// The Script# compiler stand-in: binds the C# of src/ against Lib/ (its own corlib) with Roslyn and
// translates it, by the rules of shared/ScriptSharp.md, into one self-contained JavaScript file.
using System.Globalization;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

/// <summary>
/// Parses the .cs files of a Lib folder beside the executable and of every source folder (in
/// ordinal path order) as C# 7.3, compiles them together, and on any error prints the diagnostics
/// and returns 1; too few arguments return 2. Translator then writes a small runtime, one $ns call
/// per namespace, each non-Imported type after its source base class, window aliases, and $init
/// calls ordered so a type's static setup follows those it names. Statements and expressions become
/// strings indented by the shared ind counter, and an unhandled construct throws
/// TranslateException, which Main prints and reports as exit code 1.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: ScriptSharp <source folder>... <output.js>"); return 2; }
        var options = new CSharpParseOptions(LanguageVersion.CSharp7_3);
        SyntaxTree Read(string path) => CSharpSyntaxTree.ParseText(File.ReadAllText(path), options, path);
        var lib = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Lib"), "*.cs").Select(Read);
        var src = args[..^1].SelectMany(d => Directory.GetFiles(d, "*.cs", SearchOption.AllDirectories))
            .OrderBy(p => p, StringComparer.Ordinal).Select(Read).ToList();
        var comp = CSharpCompilation.Create("site", lib.Concat(src), null, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var errors = comp.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
        foreach (var e in errors) Console.Error.WriteLine(e.ToString());
        if (errors.Count > 0) return 1;
        try
        {
            var js = new Translator(comp, src).Run();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[^1])));
            File.WriteAllText(args[^1], js);
        }
        catch (TranslateException e) { Console.Error.WriteLine(e.Message); return 1; }
        return 0;
    }
}

class TranslateException(string message) : Exception(message);

class Translator(CSharpCompilation comp, List<SyntaxTree> src)
{
    const string Runtime = @"(function () {
const $ns = n => n.split('.').reduce((o, k) => o[k] = o[k] || {}, window);
const $format = (f, ...a) => f.replace(/\{\{|\}\}|\{(\d+)\}/g, (m, i) => m === '{{' ? '{' : m === '}}' ? '}' : a[i] == null ? '' : String(a[i]));
const $isEmpty = s => s == null || s === '';
const $entries = d => Object.keys(d).map(k => ({ key: k, value: d[k] }));
const $count = d => Object.keys(d).length;
const $clear = d => { for (const k of Object.keys(d)) delete d[k]; };
const $remove = (a, x) => { const i = a.indexOf(x); if (i >= 0) a.splice(i, 1); return i >= 0; };
";
    static readonly HashSet<string> Reserved = new(("arguments await break case catch class const continue debugger default delete do else enum eval export extends " +
        "false finally for function if implements import in instanceof interface let new null package private protected public return static super switch " +
        "this throw true try typeof var void while with yield").Split(' '));

    readonly HashSet<SyntaxTree> srcTrees = new(src);
    readonly Dictionary<SyntaxTree, SemanticModel> models = new();
    readonly StringBuilder js = new();
    int ind, tmp;

    SemanticModel M(SyntaxNode n) => models.TryGetValue(n.SyntaxTree, out var m) ? m : models[n.SyntaxTree] = comp.GetSemanticModel(n.SyntaxTree);
    ISymbol Sym(SyntaxNode n) { var i = M(n).GetSymbolInfo(n); return i.Symbol ?? i.CandidateSymbols.FirstOrDefault(); }
    ITypeSymbol TypeOf(ExpressionSyntax e) => M(e).GetTypeInfo(e).Type;
    string Ind => new(' ', ind * 2);
    static TranslateException Fail(SyntaxNode n, string what) =>
        new($"{n.SyntaxTree.FilePath}({n.GetLocation().GetLineSpan().StartLinePosition.Line + 1}): error SS0001: {what} is not supported: {n}");

    bool IsSrc(ISymbol s) => s.OriginalDefinition.Locations.Any(l => l.IsInSource && srcTrees.Contains(l.SourceTree));
    static bool Has(ISymbol s, string attr) => s.GetAttributes().Any(a => a.AttributeClass?.Name == attr + "Attribute");
    static string AttrArg(ISymbol s, string attr) =>
        s?.OriginalDefinition.GetAttributes().FirstOrDefault(a => a.AttributeClass?.Name == attr + "Attribute")?.ConstructorArguments[0].Value as string;
    static string Camel(string n) => n.Length == 0 ? n : char.ToLowerInvariant(n[0]) + n[1..];
    static string Safe(string n) => Reserved.Contains(n) ? n + "$" : n;

    string JsName(ISymbol s)
    {
        if (s is IPropertySymbol { IsIndexer: true }) return "indexer";
        if (IsSrc(s)) return Has(s, "PreserveCase") ? s.Name : Camel(s.Name);
        return AttrArg(s, "ScriptName") ?? Camel(s.Name);
    }

    string TypeRef(ITypeSymbol t)
    {
        if (!IsSrc(t)) return AttrArg(t, "ScriptName") ?? t.Name;
        var ns = t.ContainingNamespace;
        return ns.IsGlobalNamespace ? t.Name : ns.ToDisplayString() + "." + t.Name;
    }

    static string Str(string s)
    {
        var b = new StringBuilder("\"");
        foreach (var c in s)
            b.Append(c switch
            {
                '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t",
                _ => c < ' ' || c == '\u2028' || c == '\u2029' ? $"\\u{(int)c:x4}" : c.ToString()
            });
        return b.Append('"').ToString();
    }

    static string Const(object v) => v switch
    {
        null => "null",
        string s => Str(s),
        char c => Str(c.ToString()),
        bool b => b ? "true" : "false",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    static string Default(ITypeSymbol t) => t.SpecialType == SpecialType.System_Boolean ? "false"
        : t.IsValueType && t.SpecialType != SpecialType.None || t.TypeKind == TypeKind.Enum ? "0" : "null";

    // ---------------------------------------------------------------- types

    public string Run()
    {
        var decls = src.SelectMany(t => t.GetRoot().DescendantNodes().OfType<BaseTypeDeclarationSyntax>()).ToList();
        var types = new List<INamedTypeSymbol>();
        foreach (var d in decls)
        {
            var t = (INamedTypeSymbol)M(d).GetDeclaredSymbol(d);
            if (d.Parent is BaseTypeDeclarationSyntax) throw Fail(d, "a nested type");
            if (!types.Contains(t, SymbolEqualityComparer.Default)) types.Add(t);
        }
        bool moduleIgnore = src.Any(t => t.GetRoot().DescendantNodes().OfType<AttributeListSyntax>()
            .Any(a => a.Target?.Identifier.Text == "module" && a.Attributes.Any(x => x.Name.ToString().StartsWith("IgnoreNamespace"))));
        js.Append(Runtime);
        foreach (var ns in types.Select(t => t.ContainingNamespace).Where(n => !n.IsGlobalNamespace).Select(n => n.ToDisplayString()).Distinct())
            js.Append($"$ns({Str(ns)});\n");

        var emitted = new List<INamedTypeSymbol>();
        void Define(INamedTypeSymbol t)
        {
            if (emitted.Contains(t, SymbolEqualityComparer.Default)) return;
            emitted.Add(t);
            if (t.BaseType != null && IsSrc(t.BaseType)) Define(t.BaseType);
            if (!Has(t, "Imported")) EmitType(t);
        }
        foreach (var t in types) Define(t);

        foreach (var t in types.Where(t => !Has(t, "Imported") && (moduleIgnore || Has(t, "IgnoreNamespace")) && !t.ContainingNamespace.IsGlobalNamespace))
            js.Append($"window.{t.Name} = {TypeRef(t)};\n");

        // Static start: each class after the src classes its static initialisation names, otherwise in source order.
        var inits = types.Where(t => StaticInit(t).Any()).ToList();
        var done = new List<INamedTypeSymbol>();
        var visiting = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);
        void Visit(INamedTypeSymbol t)
        {
            if (done.Contains(t, SymbolEqualityComparer.Default) || !visiting.Add(t)) return;
            var named = StaticInit(t).SelectMany(n => n.DescendantNodesAndSelf()).OfType<SimpleNameSyntax>()
                .Select(n => Sym(n) switch { INamedTypeSymbol nt => nt, ISymbol s => s.ContainingType, _ => null })
                .Where(x => x != null).Select(x => x.OriginalDefinition).ToList();
            foreach (var d in inits.Where(i => named.Contains(i, SymbolEqualityComparer.Default))) Visit(d);
            done.Add(t);
        }
        foreach (var t in inits) Visit(t);
        foreach (var t in done) js.Append($"{TypeRef(t)}.$init();\n");
        return js.Append("})();\n").ToString();
    }

    IEnumerable<SyntaxNode> Members(INamedTypeSymbol t) =>
        t.DeclaringSyntaxReferences.Select(r => r.GetSyntax()).OfType<TypeDeclarationSyntax>().SelectMany(d => d.Members);

    static bool IsStatic(MemberDeclarationSyntax m) => m.Modifiers.Any(x => x.IsKind(SyntaxKind.StaticKeyword) || x.IsKind(SyntaxKind.ConstKeyword));

    IEnumerable<SyntaxNode> StaticInit(INamedTypeSymbol t) =>
        Members(t).OfType<FieldDeclarationSyntax>().Where(f => IsStatic(f) && !f.Modifiers.Any(SyntaxKind.ConstKeyword))
            .SelectMany(f => f.Declaration.Variables).Where(v => v.Initializer != null).Select(v => (SyntaxNode)v.Initializer)
            .Concat(Members(t).OfType<ConstructorDeclarationSyntax>().Where(c => IsStatic(c) && c.Body != null).Select(c => c.Body));

    void EmitType(INamedTypeSymbol t)
    {
        var name = TypeRef(t);
        if (t.TypeKind == TypeKind.Delegate || t.TypeKind == TypeKind.Interface) return;
        if (t.TypeKind == TypeKind.Enum)
        {
            var fields = t.GetMembers().OfType<IFieldSymbol>().Where(f => f.HasConstantValue).Select(f => $"{JsName(f)}: {Const(f.ConstantValue)}");
            js.Append($"{name} = {{ {string.Join(", ", fields)} }};\n");
            return;
        }
        var baseRef = t.BaseType != null && IsSrc(t.BaseType) ? TypeRef(t.BaseType) : null;
        js.Append($"{name} = class {t.Name}{(baseRef != null ? " extends " + baseRef : "")} {{\n");
        ind = 1;
        var fieldInits = new StringBuilder();
        var staticInit = new StringBuilder();
        var staticCtor = new StringBuilder();
        ConstructorDeclarationSyntax ctor = null;
        foreach (var m in Members(t))
        {
            switch (m)
            {
                case FieldDeclarationSyntax f:
                    foreach (var v in f.Declaration.Variables)
                    {
                        var fs = (IFieldSymbol)M(v).GetDeclaredSymbol(v);
                        var n = JsName(fs);
                        if (fs.IsConst) js.Append($"{Ind}static {n} = {Const(fs.ConstantValue)};\n");
                        else if (fs.IsStatic)
                        {
                            js.Append($"{Ind}static {n} = {Default(fs.Type)};\n");
                            if (v.Initializer != null) { ind = 2; staticInit.Append($"{Ind}{name}.{n} = {Expr(v.Initializer.Value)};\n"); ind = 1; }
                        }
                        else { ind = 2; fieldInits.Append($"{Ind}this.{n} = {(v.Initializer != null ? Expr(v.Initializer.Value) : Default(fs.Type))};\n"); ind = 1; }
                    }
                    break;
                case ConstructorDeclarationSyntax c when IsStatic(c):
                    ind = 2;
                    foreach (var s in c.Body.Statements) staticCtor.Append(Stmt(s));
                    ind = 1;
                    break;
                case ConstructorDeclarationSyntax c:
                    if (c.Initializer != null) throw Fail(c, "a constructor initializer");
                    ctor = c;
                    break;
                case MethodDeclarationSyntax md:
                    if (md.Body == null && md.ExpressionBody == null) break;
                    var ms = M(md).GetDeclaredSymbol(md);
                    js.Append($"{Ind}{(ms.IsStatic ? "static " : "")}{JsName(ms)}({Params(md.ParameterList)}) {Body(md.Body, md.ExpressionBody, !ms.ReturnsVoid)}\n");
                    break;
                case BasePropertyDeclarationSyntax pd:
                    var ps = (IPropertySymbol)M(pd).GetDeclaredSymbol(pd);
                    foreach (var a in pd.AccessorList?.Accessors ?? default)
                    {
                        if (a.Body == null && a.ExpressionBody == null)
                        {
                            if (ps.IsAbstract || ps.IsExtern) continue;
                            throw Fail(pd, "an auto-property");
                        }
                        var getter = a.IsKind(SyntaxKind.GetAccessorDeclaration);
                        var st = ps.IsStatic ? "static " : "";
                        if (ps.IsIndexer)
                            js.Append($"{Ind}{(getter ? "get" : "set")}Indexer({Params(((IndexerDeclarationSyntax)pd).ParameterList)}{(getter ? "" : ", value")}) {Body(a.Body, a.ExpressionBody, getter)}\n");
                        else
                            js.Append($"{Ind}{st}{(getter ? "get" : "set")} {JsName(ps)}({(getter ? "" : "value")}) {Body(a.Body, a.ExpressionBody, getter)}\n");
                    }
                    break;
                default:
                    throw Fail(m, "this member");
            }
        }
        if (ctor != null || fieldInits.Length > 0)
        {
            var body = new StringBuilder();
            if (baseRef != null) body.Append("    super();\n");
            body.Append(fieldInits);
            if (ctor != null) { ind = 2; foreach (var s in ctor.Body.Statements) body.Append(Stmt(s)); ind = 1; }
            js.Append($"  constructor({(ctor != null ? Params(ctor.ParameterList) : "")}) {{\n{body}  }}\n");
        }
        if (staticInit.Length + staticCtor.Length > 0) js.Append($"  static $init() {{\n{staticInit}{staticCtor}  }}\n");
        js.Append("};\n");
        ind = 0;
    }

    string Params(BaseParameterListSyntax p) => string.Join(", ", p.Parameters.Select(x => Safe(x.Identifier.Text)));

    string Body(BlockSyntax b, ArrowExpressionClauseSyntax e, bool returns)
    {
        if (b != null) return Block(b);
        return "{ " + (returns ? "return " : "") + Expr(e.Expression) + "; }";
    }

    // ---------------------------------------------------------------- statements

    string Block(BlockSyntax b)
    {
        var s = new StringBuilder("{\n");
        ind++;
        foreach (var st in b.Statements) s.Append(Stmt(st));
        ind--;
        return s.Append(Ind).Append('}').ToString();
    }

    string Embedded(StatementSyntax st)
    {
        if (st is BlockSyntax b) return Block(b);
        ind++;
        var s = "{\n" + Stmt(st);
        ind--;
        return s + Ind + "}";
    }

    string Decl(VariableDeclarationSyntax d) =>
        "let " + string.Join(", ", d.Variables.Select(v => Safe(v.Identifier.Text) + (v.Initializer != null ? " = " + Expr(v.Initializer.Value) : "")));

    string catchVar;

    string Stmt(StatementSyntax st)
    {
        switch (st)
        {
            case BlockSyntax b: return Ind + Block(b) + "\n";
            case LocalDeclarationStatementSyntax l: return Ind + Decl(l.Declaration) + ";\n";
            case ExpressionStatementSyntax e: return Ind + Expr(e.Expression) + ";\n";
            case ReturnStatementSyntax r: return Ind + "return" + (r.Expression != null ? " " + Expr(r.Expression) : "") + ";\n";
            case ThrowStatementSyntax t: return Ind + "throw " + (t.Expression != null ? Expr(t.Expression) : catchVar) + ";\n";
            case BreakStatementSyntax: return Ind + "break;\n";
            case ContinueStatementSyntax: return Ind + "continue;\n";
            case EmptyStatementSyntax: return "";
            case IfStatementSyntax i:
                var s = Ind + "if (" + Expr(i.Condition) + ") " + Embedded(i.Statement);
                if (i.Else != null)
                    s += " else " + (i.Else.Statement is IfStatementSyntax ei ? Stmt(ei).TrimStart().TrimEnd('\n') : Embedded(i.Else.Statement));
                return s + "\n";
            case ForStatementSyntax f:
                var init = f.Declaration != null ? Decl(f.Declaration) : string.Join(", ", f.Initializers.Select(Expr));
                return Ind + $"for ({init}; {(f.Condition != null ? Expr(f.Condition) : "")}; {string.Join(", ", f.Incrementors.Select(Expr))}) " + Embedded(f.Statement) + "\n";
            case ForEachStatementSyntax fe:
                {
                    var n = ++tmp;
                    var coll = Expr(fe.Expression);
                    var v = Safe(fe.Identifier.Text);
                    var body = Embedded(fe.Statement);
                    if (TypeOf(fe.Expression).Name == "Dictionary")
                        return Ind + $"for (const {v} of $entries({coll})) " + body + "\n";
                    return Ind + $"for (let $i{n} = 0, $a{n} = {coll}; $i{n} < $a{n}.length; $i{n}++) {{\n{Ind}  const {v} = $a{n}[$i{n}];\n{Ind}  " + body + "\n" + Ind + "}\n";
                }
            case SwitchStatementSyntax sw:
                {
                    var b = new StringBuilder(Ind + "switch (" + Expr(sw.Expression) + ") {\n");
                    ind++;
                    foreach (var sec in sw.Sections)
                    {
                        foreach (var label in sec.Labels)
                            b.Append(Ind).Append(label is CaseSwitchLabelSyntax c ? "case " + Expr(c.Value) + ":\n" : label is DefaultSwitchLabelSyntax ? "default:\n" : throw Fail(label, "this case label"));
                        ind++;
                        foreach (var x in sec.Statements) b.Append(Stmt(x));
                        ind--;
                    }
                    ind--;
                    return b.Append(Ind).Append("}\n").ToString();
                }
            case TryStatementSyntax t:
                {
                    var b = new StringBuilder(Ind + "try " + Block(t.Block));
                    foreach (var c in t.Catches)
                    {
                        var outer = catchVar;
                        catchVar = c.Declaration != null && c.Declaration.Identifier.Text.Length > 0 ? Safe(c.Declaration.Identifier.Text) : "$e" + ++tmp;
                        b.Append($" catch ({catchVar}) ").Append(Block(c.Block));
                        catchVar = outer;
                    }
                    if (t.Finally != null) b.Append(" finally ").Append(Block(t.Finally.Block));
                    return b.Append('\n').ToString();
                }
            default: throw Fail(st, "this statement");
        }
    }

    // ---------------------------------------------------------------- expressions

    static bool Primary(ExpressionSyntax e)
    {
        while (e is CastExpressionSyntax c) e = c.Expression;
        return e is IdentifierNameSyntax or GenericNameSyntax or LiteralExpressionSyntax or MemberAccessExpressionSyntax or ElementAccessExpressionSyntax
            or ParenthesizedExpressionSyntax or ThisExpressionSyntax or TypeOfExpressionSyntax
            || e is InvocationExpressionSyntax i && !IsLiteralCall(i);
    }

    static bool IsLiteralCall(InvocationExpressionSyntax i) => i.Expression.ToString() == "Script.Literal";

    string Operand(ExpressionSyntax e)
    {
        var s = Expr(e);
        return Primary(e) && !s.StartsWith("{") && !s.StartsWith("-") ? s : "(" + s + ")";
    }

    string Recv(ExpressionSyntax e)
    {
        var s = Operand(e);
        return e is LiteralExpressionSyntax { RawKind: (int)SyntaxKind.NumericLiteralExpression } ? "(" + s + ")" : s;
    }

    string Args(IEnumerable<ArgumentSyntax> a) => string.Join(", ", a.Select(x => Expr(x.Expression)));

    string Apply(string tpl, string self, List<string> args) =>
        System.Text.RegularExpressions.Regex.Replace(tpl, @"\{(this|\*|\d+)\}", m => m.Groups[1].Value switch
        {
            "this" => self,
            "*" => string.Join(", ", args),
            var n => int.Parse(n) < args.Count ? args[int.Parse(n)] : "undefined"
        });

    string Expr(ExpressionSyntax e)
    {
        switch (e)
        {
            case LiteralExpressionSyntax l:
                return l.Kind() switch
                {
                    SyntaxKind.StringLiteralExpression or SyntaxKind.CharacterLiteralExpression => Str(l.Token.ValueText),
                    SyntaxKind.NumericLiteralExpression => l.Token.Text.TrimEnd('f', 'F', 'd', 'D', 'm', 'M', 'l', 'L', 'u', 'U'),
                    _ => l.Token.Text
                };
            case ParenthesizedExpressionSyntax p: return "(" + Expr(p.Expression) + ")";
            case CastExpressionSyntax c: return Expr(c.Expression);
            case ThisExpressionSyntax: return "this";
            case TypeOfExpressionSyntax t: return TypeRef(M(t).GetTypeInfo(t.Type).Type);
            case IdentifierNameSyntax or GenericNameSyntax or MemberAccessExpressionSyntax: return Name(e);
            case InvocationExpressionSyntax i: return Invoke(i);
            case ElementAccessExpressionSyntax ea:
                {
                    var idx = Args(ea.ArgumentList.Arguments);
                    if (Sym(ea) is IPropertySymbol { IsIndexer: true } p && IsSrc(p)) return Recv(ea.Expression) + ".getIndexer(" + idx + ")";
                    return Recv(ea.Expression) + "[" + idx + "]";
                }
            case AssignmentExpressionSyntax a:
                if (a.Left is ElementAccessExpressionSyntax la && Sym(la) is IPropertySymbol { IsIndexer: true } ip && IsSrc(ip))
                {
                    if (!a.IsKind(SyntaxKind.SimpleAssignmentExpression)) throw Fail(a, "a compound indexer assignment");
                    return Recv(la.Expression) + ".setIndexer(" + Args(la.ArgumentList.Arguments) + ", " + Expr(a.Right) + ")";
                }
                return Expr(a.Left) + " " + a.OperatorToken.Text + " " + Expr(a.Right);
            case BinaryExpressionSyntax b:
                {
                    if (b.IsKind(SyntaxKind.IsExpression))
                    {
                        if (M(b).GetTypeInfo(b.Right).Type.SpecialType != SpecialType.System_String) throw Fail(b, "this type test");
                        return $"typeof({Expr(b.Left)}) === \"string\"";
                    }
                    if (b.IsKind(SyntaxKind.AsExpression)) throw Fail(b, "an 'as' cast");
                    var cv = M(b).GetConstantValue(b);
                    if (cv.HasValue && cv.Value is string cs) return Str(cs);
                    var op = b.OperatorToken.Text;
                    bool nul = b.Left.IsKind(SyntaxKind.NullLiteralExpression) || b.Right.IsKind(SyntaxKind.NullLiteralExpression);
                    if (op is "==" or "!=" && !nul) op += "=";
                    return Operand(b.Left) + " " + op + " " + Operand(b.Right);
                }
            case PrefixUnaryExpressionSyntax u: return u.OperatorToken.Text + Operand(u.Operand);
            case PostfixUnaryExpressionSyntax u: return Operand(u.Operand) + u.OperatorToken.Text;
            case ConditionalExpressionSyntax c: return Operand(c.Condition) + " ? " + Operand(c.WhenTrue) + " : " + Operand(c.WhenFalse);
            case ObjectCreationExpressionSyntax oc: return New(oc);
            case ImplicitArrayCreationExpressionSyntax ia: return "[" + string.Join(", ", ia.Initializer.Expressions.Select(Expr)) + "]";
            case AnonymousFunctionExpressionSyntax f: return Lambda(f);
            default: throw Fail(e, "this expression");
        }
    }

    string Lambda(AnonymousFunctionExpressionSyntax f)
    {
        var ps = f switch
        {
            SimpleLambdaExpressionSyntax s => Safe(s.Parameter.Identifier.Text),
            ParenthesizedLambdaExpressionSyntax p => Params(p.ParameterList),
            AnonymousMethodExpressionSyntax a => a.ParameterList != null ? Params(a.ParameterList) : "",
            _ => throw Fail(f, "this function")
        };
        if (f.Body is BlockSyntax b) return $"({ps}) => " + Block(b);
        var body = Expr((ExpressionSyntax)f.Body);
        return $"({ps}) => " + (body.StartsWith("{") ? "(" + body + ")" : body);
    }

    // A name, simple or qualified, read as a value: a local, a member, a type or a method group.
    string Name(ExpressionSyntax e)
    {
        var s = Sym(e);
        var recv = (e as MemberAccessExpressionSyntax)?.Expression;
        switch (s)
        {
            case ILocalSymbol or IParameterSymbol: return Safe(s.Name);
            case ITypeSymbol t: return TypeRef(t);
            case IFieldSymbol { HasConstantValue: true } f: return Const(f.ConstantValue);
            case IPropertySymbol { Name: "FullName" } when recv is TypeOfExpressionSyntax to:
                var tt = M(to).GetTypeInfo(to.Type).Type;
                return Str(tt.ContainingNamespace.IsGlobalNamespace ? tt.Name : tt.ContainingNamespace.ToDisplayString() + "." + tt.Name);
            case IFieldSymbol or IPropertySymbol:
                {
                    var tpl = AttrArg((s as IPropertySymbol)?.GetMethod, "ScriptTemplate");
                    var owner = s.IsStatic ? TypeRef(s.ContainingType) : recv == null ? "this" : Recv(recv);
                    return tpl != null ? Apply(tpl, owner, []) : owner + "." + JsName(s);
                }
            case IMethodSymbol m:
                if (m.IsStatic) return TypeRef(m.ContainingType) + "." + JsName(m);
                var self = recv == null ? "this" : Recv(recv);
                return $"{self}.{JsName(m)}.bind({self})";
            default: throw Fail(e, "this name");
        }
    }

    string Invoke(InvocationExpressionSyntax i)
    {
        var m = Sym(i) as IMethodSymbol ?? throw Fail(i, "this call");
        var args = i.ArgumentList.Arguments.Select(a => Expr(a.Expression)).ToList();
        if (m.MethodKind == MethodKind.DelegateInvoke) return Recv(i.Expression) + "(" + string.Join(", ", args) + ")";
        if (m.ContainingType.Name == "Script" && m.Name == "Literal")
        {
            var text = (string)M(i).GetConstantValue(i.ArgumentList.Arguments[0].Expression).Value;
            if (args.Count == 1) return text;
            var ops = i.ArgumentList.Arguments.Skip(1).Select(a => Operand(a.Expression)).ToList();
            return System.Text.RegularExpressions.Regex.Replace(text, @"\{\{|\}\}|\{(\d+)\}", x => x.Value == "{{" ? "{" : x.Value == "}}" ? "}" : ops[int.Parse(x.Groups[1].Value)]);
        }
        var recv = (i.Expression as MemberAccessExpressionSyntax)?.Expression;
        var owner = m.IsStatic ? TypeRef(m.ContainingType) : recv == null ? "this" : Recv(recv);
        var tpl = IsSrc(m) ? null : AttrArg(m, "ScriptTemplate");
        if (tpl != null)
            return Apply(tpl, owner, i.ArgumentList.Arguments.Select(a => Operand(a.Expression)).ToList());
        return owner + "." + JsName(m) + "(" + string.Join(", ", args) + ")";
    }

    string New(ObjectCreationExpressionSyntax oc)
    {
        var t = (INamedTypeSymbol)M(oc).GetTypeInfo(oc).Type;
        var args = oc.ArgumentList?.Arguments.ToList() ?? [];
        if (t.TypeKind == TypeKind.Delegate) return Expr(args[0].Expression);
        var ctor = Sym(oc) as IMethodSymbol;
        var tpl = IsSrc(t) ? null : AttrArg(ctor, "ScriptTemplate");
        var init = oc.Initializer;
        if (tpl == "{pairs}" || t.SpecialType == SpecialType.System_Object)
        {
            var pairs = new List<string>();
            for (var k = 0; k + 1 < args.Count; k += 2) pairs.Add(Key(args[k].Expression) + ": " + Expr(args[k + 1].Expression));
            foreach (var x in init?.Expressions ?? default) pairs.Add(Pair(x));
            return pairs.Count == 0 ? "{}" : "{ " + string.Join(", ", pairs) + " }";
        }
        if (tpl == "[]") return "[" + string.Join(", ", (init?.Expressions ?? default).Select(Expr)) + "]";
        if (init != null) throw Fail(oc, "an initializer on this type");
        return "new " + TypeRef(t) + "(" + Args(args) + ")";
    }

    string Key(ExpressionSyntax k)
    {
        var cv = M(k).GetConstantValue(k);
        return cv.HasValue && cv.Value is string s ? Str(s) : "[" + Expr(k) + "]";
    }

    string Pair(ExpressionSyntax x) => x switch
    {
        AssignmentExpressionSyntax a => JsName(Sym(a.Left)) + ": " + Expr(a.Right),
        InitializerExpressionSyntax { Expressions.Count: 2 } kv => Key(kv.Expressions[0]) + ": " + Expr(kv.Expressions[1]),
        _ => throw Fail(x, "this initializer")
    };
}
