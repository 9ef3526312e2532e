// Stand-in for the modelling framework's OCL/EAL evaluator (not available here): parses an
// expression into closures and runs them over the in-memory object space. The supported forms
// are listed at the top of Ocl.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Handles
{
    /// <summary>Parses an expression into closures and runs them.</summary>
    internal class OclEvaluator
    {
        private sealed class ClassRef { public IClassifier Classifier; }

        private sealed class Ctx
        {
            public EcoSpace Space;
            public object Self;
            public Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public IExternalVariableList External;
            public List<object> Implicit = new List<object>();
        }

        private sealed class Node
        {
            public Func<Ctx, object> Eval;
            public Func<Ctx, object> Target;   // for assignment: the object whose member is set
            public string Member;               // for assignment: the member name (or variable name)
        }

        private class OclParseException : Exception { public OclParseException(string m) : base(m) { } }

        private readonly List<string> tokens;
        private int pos;
        private readonly bool eal;

        private OclEvaluator(string expression, bool eal)
        {
            tokens = Tokenize(expression ?? "");
            this.eal = eal;
        }

        public static IElement Run(EcoSpace space, IElement root, string expression, IExternalVariableList variables, bool eal)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return root;
            var ctx = new Ctx { Space = space, Self = root?.AsObject, External = variables };
            object result;
            try
            {
                var p = new OclEvaluator(expression, eal);
                Node n = p.ParseSequence();
                if (p.pos < p.tokens.Count) throw new OclParseException("Unexpected '" + p.tokens[p.pos] + "'");
                result = n.Eval(ctx);
            }
            catch (OclParseException e)
            {
                if (OclService.RaiseOnUnsupported) throw new Eco.Exceptions.EcoOclErrorException(expression, e.Message);
                System.Diagnostics.Trace.WriteLine("OCL stand-in: " + e.Message + " in " + expression);
                return new ValueElement(null, space, null);
            }
            if (result is ClassRef cr) result = cr.Classifier;
            if (result is IElement el) return el;
            if (result is IList list && !(result is byte[]))
            {
                var l = new ObjectListElement(space, CommonClass(space, list));
                foreach (object o in list) l.AddObject(o);
                return l;
            }
            if (result is EcoModelObject mo) return mo.AsIObject();
            return new ValueElement(result, space, null);
        }

        /// <summary>A list of objects of one class, whose class is known also when it is empty.</summary>
        private class ClassList : List<object>
        {
            public ClassList(IClass cls, IEnumerable<object> items) : base(items) { Class = cls; }
            public IClass Class { get; }
        }

        private static IClass CommonClass(EcoSpace space, IList list)
        {
            IClass c = list.Count == 0 ? (list as ClassList)?.Class : null;
            foreach (object o in list)
            {
                IClass oc = (o as EcoModelObject)?.AsIObject().UmlClass;
                if (oc == null) return c;
                if (c == null) c = oc;
                else while (c != null && !oc.ConformsTo(c)) c = c.SuperClass;
            }
            return c;
        }

        // ---- tokenizer ----

        private static List<string> Tokenize(string s)
        {
            var r = new List<string>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '\'')
                {
                    int j = i + 1;
                    var sb = new System.Text.StringBuilder("'");
                    while (j < s.Length && s[j] != '\'') sb.Append(s[j++]);
                    r.Add(sb.ToString());
                    i = j + 1;
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    int j = i + 1;
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
                    r.Add(s.Substring(i, j - i));
                    i = j;
                    continue;
                }
                if (char.IsDigit(c))
                {
                    int j = i + 1;
                    while (j < s.Length && (char.IsDigit(s[j]) || (s[j] == '.' && j + 1 < s.Length && char.IsDigit(s[j + 1])))) j++;
                    r.Add(s.Substring(i, j - i));
                    i = j;
                    continue;
                }
                string two = i + 1 < s.Length ? s.Substring(i, 2) : null;
                if (two == "->" || two == ":=" || two == "<>" || two == "<=" || two == ">=") { r.Add(two); i += 2; continue; }
                r.Add(c.ToString());
                i++;
            }
            return r;
        }

        private string Peek(int ahead = 0) { return pos + ahead < tokens.Count ? tokens[pos + ahead] : null; }
        private bool IsKw(string t, string kw) { return t != null && string.Equals(t, kw, StringComparison.OrdinalIgnoreCase); }
        private string Next() { if (pos >= tokens.Count) throw new OclParseException("Unexpected end"); return tokens[pos++]; }
        private void Expect(string t) { string n = Next(); if (n != t) throw new OclParseException("Expected '" + t + "' but found '" + n + "'"); }

        // ---- parser: each rule returns a closure ----

        private Node ParseSequence()
        {
            var stmts = new List<Node> { ParseStatement() };
            while (Peek() == ";")
            {
                pos++;
                if (Peek() == null || Peek() == ")") break;
                stmts.Add(ParseStatement());
            }
            if (stmts.Count == 1) return stmts[0];
            return new Node { Eval = c => { object r = null; foreach (var s in stmts) r = s.Eval(c); return r; } };
        }

        private Node ParseStatement()
        {
            Node lhs = ParseOr();
            if (Peek() != ":=") return lhs;
            pos++;
            Node rhs = ParseOr();
            if (lhs.Member == null) throw new OclParseException("Cannot assign to this expression");
            return new Node
            {
                Eval = c =>
                {
                    object v = rhs.Eval(c);
                    if (lhs.Target == null) { SetVariable(c, lhs.Member, v); return v; }
                    object target = lhs.Target(c);
                    if (target is IList l) { foreach (object o in l) SetMember(c, o, lhs.Member, v); }
                    else SetMember(c, target, lhs.Member, v);
                    return v;
                }
            };
        }

        private Node ParseOr()
        {
            Node l = ParseAnd();
            while (IsKw(Peek(), "or") || IsKw(Peek(), "xor"))
            {
                bool x = IsKw(Next(), "xor");
                Node a = l, b = ParseAnd();
                l = new Node { Eval = x ? (Func<Ctx, object>)(c => Truth(a.Eval(c)) ^ Truth(b.Eval(c))) : c => Truth(a.Eval(c)) || Truth(b.Eval(c)) };
            }
            return l;
        }

        private Node ParseAnd()
        {
            Node l = ParseNot();
            while (IsKw(Peek(), "and"))
            {
                pos++;
                Node a = l, b = ParseNot();
                l = new Node { Eval = c => Truth(a.Eval(c)) && Truth(b.Eval(c)) };
            }
            return l;
        }

        private Node ParseNot()
        {
            // Here not binds looser than comparisons, so "not a = b" reads as not (a = b), unlike
            // OCL, where unary not binds tighter and it reads as (not a) = b.
            if (IsKw(Peek(), "not"))
            {
                pos++;
                Node a = ParseNot();
                return new Node { Eval = c => !Truth(a.Eval(c)) };
            }
            return ParseCompare();
        }

        private Node ParseCompare()
        {
            Node l = ParseAdd();
            string op = Peek();
            if (op == "=" || op == "<>" || op == "<" || op == ">" || op == "<=" || op == ">=")
            {
                pos++;
                Node a = l, b = ParseAdd();
                return new Node { Eval = c => Compare(op, a.Eval(c), b.Eval(c)) };
            }
            return l;
        }

        private Node ParseAdd()
        {
            Node l = ParseMul();
            while (Peek() == "+" || Peek() == "-")
            {
                string op = Next();
                Node a = l, b = ParseMul();
                l = new Node { Eval = c => Arith(op, a.Eval(c), b.Eval(c)) };
            }
            return l;
        }

        private Node ParseMul()
        {
            Node l = ParseUnary();
            while (Peek() == "*" || Peek() == "/")
            {
                string op = Next();
                Node a = l, b = ParseUnary();
                l = new Node { Eval = c => Arith(op, a.Eval(c), b.Eval(c)) };
            }
            return l;
        }

        private Node ParseUnary()
        {
            if (Peek() == "-")
            {
                pos++;
                Node a = ParseUnary();
                return new Node { Eval = c => Arith("-", 0, a.Eval(c)) };
            }
            return ParsePostfix(ParsePrimary());
        }

        private Node ParsePrimary()
        {
            string t = Next();
            if (t == "(")
            {
                Node inner = ParseSequence();
                Expect(")");
                return new Node { Eval = inner.Eval };
            }
            if (t.StartsWith("'")) { string s = t.Substring(1); return new Node { Eval = c => s }; }
            if (char.IsDigit(t[0]))
            {
                object num = t.Contains(".") ? (object)double.Parse(t, CultureInfo.InvariantCulture) : int.Parse(t, CultureInfo.InvariantCulture);
                return new Node { Eval = c => num };
            }
            if (t.StartsWith("#")) { string lit = t.Substring(1); return new Node { Eval = c => lit }; }
            if (IsKw(t, "true")) return new Node { Eval = c => true };
            if (IsKw(t, "false")) return new Node { Eval = c => false };
            if (IsKw(t, "nil") || IsKw(t, "null")) return new Node { Eval = c => null };
            if (IsKw(t, "self")) return new Node { Eval = c => c.Self };
            if (IsKw(t, "if"))
            {
                Node cond = ParseOr();
                if (!IsKw(Next(), "then")) throw new OclParseException("Expected then");
                Node a = ParseSequence();
                Node b = null;
                // The else branch may be left out here, and the result is then null when the
                // condition is false, unlike OCL, which requires an else branch.
                if (IsKw(Peek(), "else")) { pos++; b = ParseSequence(); }
                if (!IsKw(Next(), "endif")) throw new OclParseException("Expected endif");
                return new Node { Eval = c => Truth(cond.Eval(c)) ? a.Eval(c) : b?.Eval(c) };
            }
            if (!(char.IsLetter(t[0]) || t[0] == '_')) throw new OclParseException("Unexpected '" + t + "'");
            string name = t;
            if (Peek() == "(")
            {
                // an operation called on the implicit iterator (or self): name(args)
                List<Node> args = ParseArgs();
                return new Node { Eval = c => Member(c, c.Implicit.Count > 0 ? c.Implicit[c.Implicit.Count - 1] : c.Self, name, args) };
            }
            return new Node { Eval = c => ResolveName(c, name), Member = name };
        }

        private Node ParsePostfix(Node n)
        {
            while (true)
            {
                if (Peek() == ".")
                {
                    pos++;
                    string member = Next();
                    List<Node> args = null;
                    if (Peek() == "(") args = ParseArgs();
                    Node target = n;
                    var a = args;
                    if (eal && a?.Count == 1 && target.Target != null && (IsKw(member, "add") || IsKw(member, "remove")))
                        n = new Node { Eval = c => AddOrRemove(target.Target(c), target.Member, member, a[0].Eval(c)) };
                    else
                        n = new Node { Eval = c => Member(c, target.Eval(c), member, a), Target = target.Eval, Member = member };
                }
                else if (Peek() == "->")
                {
                    pos++;
                    string op = Next();
                    string iter = null;
                    Node body = null;
                    List<Node> args = new List<Node>();
                    if (Peek() == "(")
                    {
                        pos++;
                        if (Peek() != ")")
                        {
                            if (Peek(1) == "|" && Peek() != null && char.IsLetter(Peek()[0])) { iter = Next(); pos++; }
                            body = ParseSequence();
                            args.Add(body);
                            while (Peek() == ",") { pos++; args.Add(ParseSequence()); }
                        }
                        Expect(")");
                    }
                    Node target = n;
                    string it = iter;
                    var a = args;
                    n = new Node { Eval = c => CollectionOp(c, AsList(target.Eval(c)), op, it, a) };
                }
                else return n;
            }
        }

        private List<Node> ParseArgs()
        {
            Expect("(");
            var args = new List<Node>();
            if (Peek() != ")")
            {
                args.Add(ParseSequence());
                while (Peek() == ",") { pos++; args.Add(ParseSequence()); }
            }
            Expect(")");
            return args;
        }

        // ---- evaluation helpers ----

        private static object ResolveName(Ctx c, string name)
        {
            object v;
            if (c.Vars.TryGetValue(name, out v)) return v;
            var ext = c.External?[name];
            if (ext != null) return ext.Element?.AsObject;
            for (int i = c.Implicit.Count - 1; i >= 0; i--)
                if (TryMember(c, c.Implicit[i], name, out v)) return v;
            var cls = c.Space?.TypeSystem?.AllClasses.GetItemByName(name);
            if (cls != null) return new ClassRef { Classifier = cls };
            IClassifier dt = c.Space?.TypeSystem?.GetClassifierByName(name);
            if (dt == null && (name == "DateTime" || name == "String" || name == "Integer" || name == "Boolean" || name == "Double" || name == "Guid"))
                dt = new DataTypeClassifier(name, name == "DateTime" ? typeof(DateTime) : name == "Guid" ? typeof(Guid) : name == "Integer" ? typeof(int) : name == "Boolean" ? typeof(bool) : name == "Double" ? typeof(double) : typeof(string), ClassifierType.Primitive, null);
            if (dt != null) return new ClassRef { Classifier = dt };
            if (c.Self != null && TryMember(c, c.Self, name, out v)) return v;
            throw new OclParseException("Unknown name '" + name + "'");
        }

        private static void SetVariable(Ctx c, string name, object value)
        {
            var ext = c.External?[name];
            if (ext != null)
            {
                if (ext.Element != null && ext.Element.Mutable) ext.Element.AsObject = value;
                else ext.Element = ElementBase.ElementFor(value, c.Space);
                return;
            }
            object dummy;
            if (!c.Vars.ContainsKey(name) && c.Self != null && TryMember(c, c.Self, name, out dummy))
            {
                SetMember(c, c.Self, name, value);
                return;
            }
            c.Vars[name] = value;
        }

        private static IList AsList(object v)
        {
            if (v == null) return new List<object>();
            if (v is IList l && !(v is byte[])) return l;
            if (v is IEnumerable e && !(v is string)) return e.Cast<object>().ToList();
            return new List<object> { v };
        }

        private object Member(Ctx c, object target, string member, List<Node> args)
        {
            if (target is ClassRef cr) return ClassMember(c, cr.Classifier, member, args);
            if (target is IList list && !(target is byte[]))
            {
                var r = new ClassList(((list as ClassList)?.Class?.AllStructuralFeatures[member] as IAssociationEnd)?.OtherEndClass, new object[0]);
                foreach (object o in list)
                {
                    object v = Member(c, o, member, args);
                    if (v is IList inner && !(v is byte[])) r.AddRange(inner.Cast<object>()); else if (v != null) r.Add(v);
                }
                return r;
            }
            if (target == null) return null;
            switch (member.ToLowerInvariant())
            {
                case "asstring":
                case "tostring":
                    return target is EcoModelObject mo ? mo.AsIObject().DefaultStringRepresentation : Convert.ToString(target, CultureInfo.InvariantCulture);
                case "length": if (target is string s) return s.Length; break;
                case "toupper": if (target is string su) return su.ToUpperInvariant(); break;
                case "sqllike":
                case "sqllikecaseinsensitive":
                    if (target is string sq && args?.Count == 1)
                    {
                        // % and _ are wildcards; [x] stands for the character x itself (SQL's escape)
                        string pattern = "^" + System.Text.RegularExpressions.Regex.Replace(Convert.ToString(ElementBase_Unwrap(args[0].Eval(c))) ?? "", @"\[(.)\]|.", m =>
                            m.Groups[1].Success ? System.Text.RegularExpressions.Regex.Escape(m.Groups[1].Value) : m.Value == "%" ? ".*" : m.Value == "_" ? "." : System.Text.RegularExpressions.Regex.Escape(m.Value), System.Text.RegularExpressions.RegexOptions.Singleline) + "$";
                        var opt = member.Length > 7 ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None;
                        return System.Text.RegularExpressions.Regex.IsMatch(sq, pattern, opt | System.Text.RegularExpressions.RegexOptions.Singleline);
                    }
                    break;
                case "tolower": if (target is string sl) return sl.ToLowerInvariant(); break;
                case "externalid": if (target is EcoModelObject me && me.AsIObject().UmlClass.AllStructuralFeatures.All(f => f.Name != member)) return c.Space?.ObjectSpace.ExternalIdOf(me); break;
                // For a null target, Member has already returned null above, so oclIsUndefined on
                // null gives null (which Truth reads as false) in this stub, unlike OCL, where it
                // is true.
                case "oclisundefined": case "isnull": return false;
                case "ocliskindof":
                case "oclistypeof":
                    {
                        var t = args?.Count > 0 ? args[0].Eval(c) as ClassRef : null;
                        IClass oc = (target as EcoModelObject)?.AsIObject().UmlClass;
                        return t != null && oc != null && (member.ToLowerInvariant() == "ocliskindof" ? oc.ConformsTo(t.Classifier) : ReferenceEquals(oc, t.Classifier));
                    }
                // The target comes back unchanged with no type check, unlike OCL, where oclAsType
                // gives invalid when the object does not conform to the type.
                case "oclastype": return target;
                case "delete":
                    if (eal && target is EcoModelObject md) { md.AsIObject().Delete(); return null; }
                    break;
            }
            object value;
            if (args == null && TryMember(c, target, member, out value)) return value;
            MethodInfo m = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(x => string.Equals(x.Name, member, StringComparison.OrdinalIgnoreCase) && x.GetParameters().Length == (args?.Count ?? 0));
            if (m != null)
            {
                var ps = m.GetParameters();
                object[] values = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) values[i] = ModelStructuralFeature_Convert(args[i].Eval(c), ps[i].ParameterType);
                return m.Invoke(target, values);
            }
            throw new OclParseException("Unknown member '" + member + "'");
        }

        /// <summary>EAL "owner.link.add(x)" / ".remove(x)": sets x's single end (null on remove), which keeps the multi-link in step, or else changes the multi-link itself (navigation gives a copy).</summary>
        private object AddOrRemove(object owner, string link, string op, object value)
        {
            value = ElementBase_Unwrap(value);
            owner = ElementBase_Unwrap(owner);
            var end = (owner as EcoModelObject)?.AsIObject().UmlClass.AllStructuralFeatures[link] as ModelAssociationEnd;
            if (!(end?.GetValue(owner) is IList list) || value == null) return null;
            bool add = IsKw(op, "add");
            if (!add && !list.Contains(value)) return null;
            if (end.OppositeEnd?.Multiplicity.IsSingle == true && value is EcoModelObject other) other.AsIObject().Properties[end.OppositeEnd].AsObject = add ? owner : null;
            else if (!add) list.Remove(value);
            else if (!list.Contains(value)) list.Add(value);
            return null;
        }

        private static bool TryMember(Ctx c, object target, string member, out object value)
        {
            value = null;
            if (target is EcoModelObject mo)
            {
                IClass cls = mo.AsIObject().UmlClass;
                if (cls?.AllStructuralFeatures[member] is ModelStructuralFeature f)
                {
                    value = f.GetValue(mo);
                    if (value is IEnumerable e && !(value is string) && !(value is byte[])) value = new ClassList((f as IAssociationEnd)?.OtherEndClass, e.Cast<object>());
                    return true;
                }
            }
            if (target == null || target is ClassRef) return false;
            PropertyInfo p = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(x => string.Equals(x.Name, member, StringComparison.OrdinalIgnoreCase) && x.GetIndexParameters().Length == 0);
            if (p == null) return false;
            value = p.GetValue(target, null);
            if (value is IEnumerable e2 && !(value is string) && !(value is byte[])) value = e2.Cast<object>().ToList();
            return true;
        }

        private static void SetMember(Ctx c, object target, string member, object value)
        {
            if (target is EcoModelObject mo)
            {
                var prop = mo.AsIObject().Properties[member];
                if (prop != null) { prop.AsObject = value; return; }
            }
            if (target == null) return;
            PropertyInfo p = target.GetType().GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p != null && p.CanWrite) p.SetValue(target, ModelStructuralFeature_Convert(value, p.PropertyType), null);
            else throw new OclParseException("Cannot assign member '" + member + "'");
        }

        private object ClassMember(Ctx c, IClassifier cls, string member, List<Node> args)
        {
            var space = c.Space;
            switch (member.ToLowerInvariant())
            {
                case "allinstances":
                case "allloadedobjects":
                    return space == null || !(cls is IClass ic) ? new List<object>() : new ClassList(ic, space.ObjectSpace.AllInstances(ic));
                case "oclsingleton":
                    // the one object of the class, made when there is none yet (the caller saves it)
                    return space == null || !(cls is IClass sc) ? null : space.ObjectSpace.AllInstances(sc).FirstOrDefault() ?? space.ObjectFactory.CreateNewObject(sc)?.AsObject;
                case "create":
                    if (cls is IClass cc && space != null) return space.ObjectFactory.CreateNewObject(cc)?.AsObject;
                    return null;
                case "now": return DateTime.Now;
                case "today": return DateTime.Today;
                case "newguid": return Guid.NewGuid();
                case "nullvalue": return null;
            }
            if (cls.ObjectType != null && cls.ObjectType.IsEnum)
            {
                try { return Enum.Parse(cls.ObjectType, member, true); } catch (Exception) { }
            }
            throw new OclParseException("Unknown class member '" + member + "'");
        }

        private object CollectionOp(Ctx c, IList list, string op, string iter, List<Node> args)
        {
            Func<object, object> body = null;
            if (args.Count > 0)
            {
                Node b = args[0];
                body = o =>
                {
                    object saved = null;
                    bool had = iter != null && c.Vars.TryGetValue(iter, out saved);
                    if (iter != null) c.Vars[iter] = o; else c.Implicit.Add(o);
                    try { return b.Eval(c); }
                    finally
                    {
                        if (iter == null) c.Implicit.RemoveAt(c.Implicit.Count - 1);
                        else if (had) c.Vars[iter] = saved; else c.Vars.Remove(iter);
                    }
                };
            }
            var items = list.Cast<object>().ToList();
            switch (op.ToLowerInvariant())
            {
                case "select": return new ClassList((list as ClassList)?.Class, items.Where(o => Truth(body(o))));
                case "reject": return new ClassList((list as ClassList)?.Class, items.Where(o => !Truth(body(o))));
                case "collect": return items.SelectMany(o => { object v = body(o); return v is IList l && !(v is byte[]) ? l.Cast<object>() : new[] { v }; }).ToList();
                case "exists": return items.Any(o => Truth(body(o)));
                case "forall": return items.All(o => Truth(body(o)));
                case "any": return items.FirstOrDefault(o => Truth(body(o)));
                // first and last on an empty list give null here, unlike OCL, where the result is
                // invalid.
                case "first": return items.FirstOrDefault();
                case "last": return items.LastOrDefault();
                // With an argument, count counts the items for which the argument is true with
                // each item as the implicit iterator, unlike OCL's count(x), which counts how
                // often x occurs; count(3) is therefore always 0 here.
                case "size": case "count": return body == null ? items.Count : items.Count(o => Truth(body(o)));
                case "isempty": return items.Count == 0;
                case "notempty": return items.Count > 0;
                case "orderby": case "sortedby": case "orderascending": return items.OrderBy(o => body(o), ValueComparer.Instance).ToList();
                case "orderdescending": return items.OrderByDescending(o => body(o), ValueComparer.Instance).ToList();
                case "sum": return items.Select(o => body == null ? o : body(o)).Aggregate((object)0, (a, b) => Arith("+", a, b));
                case "includes": { object v = body(null); return items.Any(o => Equal(o, v)); }
                case "excludes": { object v = body(null); return !items.Any(o => Equal(o, v)); }
                // An index outside 1..size gives null in this stub, unlike OCL, where at is
                // invalid.
                case "at": { int i = Convert.ToInt32(body(null)); return i >= 1 && i <= items.Count ? items[i - 1] : null; }
                // asBag drops duplicates here, unlike OCL, where a bag keeps them; asSet matches
                // OCL, and asOrderedSet keeps the first occurrence of each item in order.
                case "asset": case "asbag": case "asorderedset": return items.Distinct().ToList();
                case "assequence": return items;
                // A list argument is flattened into the result for both union and including,
                // unlike OCL's including, which adds its argument as a single element.
                case "union": case "including": { object v = body(null); var r = items.ToList(); if (v is IList l2) r.AddRange(l2.Cast<object>()); else r.Add(v); return r; }
                case "excluding": { object v = body(null); return items.Where(o => !Equal(o, v)).ToList(); }
                case "subsequence":
                    {
                        int from = Convert.ToInt32(args[0].Eval(c)), to = Convert.ToInt32(args[1].Eval(c));
                        return items.Skip(from - 1).Take(to - from + 1).ToList();
                    }
            }
            throw new OclParseException("Unknown collection operation '" + op + "'");
        }

        private static bool Truth(object v) { return ElementBase_Unwrap(v) is bool b && b; }

        private static bool Equal(object a, object b)
        {
            a = ElementBase_Unwrap(a); b = ElementBase_Unwrap(b);
            if (a == null || b == null) return a == null && b == null;
            if (IsNumber(a) && IsNumber(b)) return Convert.ToDouble(a) == Convert.ToDouble(b);
            if (a.GetType().IsEnum || b.GetType().IsEnum) return string.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            return Equals(a, b);
        }

        private static object Compare(string op, object a, object b)
        {
            if (op == "=") return Equal(a, b);
            if (op == "<>") return !Equal(a, b);
            int r = ValueComparer.Instance.Compare(a, b);
            switch (op)
            {
                case "<": return r < 0;
                case ">": return r > 0;
                case "<=": return r <= 0;
                default: return r >= 0;
            }
        }

        private static object Arith(string op, object a, object b)
        {
            if (op == "+" && (a is string || b is string)) return Convert.ToString(a, CultureInfo.InvariantCulture) + Convert.ToString(b, CultureInfo.InvariantCulture);
            if (a is DateTime da && b is TimeSpan tb) return op == "+" ? da + tb : da - tb;
            if (a is DateTime d1 && b is DateTime d2 && op == "-") return d1 - d2;
            if (a == null || b == null) return null;
            if (a is int ia && b is int ib && op != "/")
                return op == "+" ? ia + ib : op == "-" ? ia - ib : ia * ib;
            double x = Convert.ToDouble(a, CultureInfo.InvariantCulture), y = Convert.ToDouble(b, CultureInfo.InvariantCulture);
            switch (op)
            {
                case "+": return x + y;
                case "-": return x - y;
                case "*": return x * y;
                // Division by zero follows double arithmetic here, so 1 / 0 gives infinity and 0 /
                // 0 gives NaN, unlike OCL, where the result is invalid.
                default: return x / y;
            }
        }

        private static bool IsNumber(object o)
        {
            return o is int || o is long || o is double || o is decimal || o is float || o is short || o is byte;
        }

        private static object ElementBase_Unwrap(object o) { return o is IElement e ? e.AsObject : o; }

        private static object ModelStructuralFeature_Convert(object value, Type target)
        {
            value = ElementBase_Unwrap(value);
            if (value == null || target.IsInstanceOfType(value)) return value;
            Type t = Nullable.GetUnderlyingType(target) ?? target;
            try { return t.IsEnum ? Enum.Parse(t, value.ToString(), true) : Convert.ChangeType(value, t, CultureInfo.InvariantCulture); }
            catch (Exception) { return value; }
        }

        private sealed class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object a, object b)
            {
                a = ElementBase_Unwrap(a); b = ElementBase_Unwrap(b);
                if (a == null) return b == null ? 0 : -1;
                if (b == null) return 1;
                if (IsNumber(a) && IsNumber(b)) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
                if (a is IComparable ca && a.GetType() == b.GetType()) return ca.CompareTo(b);
                return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
