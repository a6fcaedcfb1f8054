/*
 * Hashes the structure of method bodies into one 64-bit FNV-1a number, so two builds of the same
 * methods can be compared by a single value. Of folds each method into one running hash, so the
 * order of its arguments changes the result. For each method, Add hashes the member name, the
 * locals and the exception clauses, then walks the raw IL, decoding each opcode through tables
 * built on first use. Tokens in operands are resolved to text through MemberName and TypeName, so
 * the hash depends on what is referenced rather than on token numbers. Every value ends up mixed
 * in one byte at a time.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace NearestStationFirst
{
    // A structural fingerprint of one or more method bodies: the locals, the exception clauses,
    // the opcodes and their operands, with every referenced member resolved to its name,
    // hashed as one 64-bit FNV-1a number.
    public static class IlFingerprint
    {
        /// <summary>
        /// Opcode lookup tables: one is indexed by the value of single-byte opcodes, two by the
        /// second byte of two-byte opcodes. Both stay null until Tables first runs.
        /// </summary>
        static OpCode[] one, two;

        public static ulong Of(params MethodBase[] methods)
        {
            // The FNV-1a 64-bit offset basis; a call with no methods returns it unchanged.
            var h = 14695981039346656037UL;
            foreach (var m in methods) Add(ref h, m);
            return h;
        }

        // Index opcodes by their encoded value, so decoding is a table lookup per instruction.
        static void Tables()
        {
            // The check tests only one, which is assigned after two, so two is already set
            // whenever one is non-null.
            if (one != null) return;
            var a = new OpCode[256];
            var b = new OpCode[256];
            foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (f.FieldType != typeof(OpCode)) continue;
                var op = (OpCode)f.GetValue(null);
                ushort v = (ushort)op.Value;
                // Two-byte opcodes carry the 0xFE prefix in their high byte, so their low byte
                // alone indexes two.
                if (op.Size == 1) a[v] = op; else b[v & 255] = op;
            }
            two = b; one = a;
        }

        static void Add(ref ulong h, MethodBase m)
        {
            Tables();
            // The name goes in first, so identical bodies in differently named methods still hash
            // apart.
            Add(ref h, MemberName(m));
            var body = m.GetMethodBody();
            // Abstract and extern methods have no body; the marker keeps them distinct from any
            // real body.
            if (body == null) { Add(ref h, "<no body>"); return; }

            Add(ref h, body.InitLocals ? 1 : 0);
            foreach (var v in body.LocalVariables)
            {
                Add(ref h, TypeName(v.LocalType));
                Add(ref h, v.IsPinned ? 1 : 0);
            }
            foreach (var c in body.ExceptionHandlingClauses)
            {
                Add(ref h, (int)c.Flags);
                Add(ref h, c.TryOffset); Add(ref h, c.TryLength);
                Add(ref h, c.HandlerOffset); Add(ref h, c.HandlerLength);
                // Only catch clauses have a catch type and only filter clauses a filter offset,
                // and reading either on another kind throws; finally and fault clauses add
                // neither.
                if (c.Flags == ExceptionHandlingClauseOptions.Clause) Add(ref h, TypeName(c.CatchType));
                else if (c.Flags == ExceptionHandlingClauseOptions.Filter) Add(ref h, c.FilterOffset);
            }

            var mod = m.Module;
            // The generic arguments of the declaring type and of the method let ResolveMember
            // resolve tokens that refer to this context's generic parameters.
            var typeArgs = m.DeclaringType != null && m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null;
            var methArgs = m.IsGenericMethod ? m.GetGenericArguments() : null;
            var il = body.GetILAsByteArray();
            for (int p = 0; p < il.Length;)
            {
                OpCode op;
                byte b0 = il[p++];
                // 0xFE is the prefix of a two-byte opcode, and the byte after it indexes two.
                if (b0 == 0xFE) op = two[il[p++]];
                else op = one[b0];
                // An unfilled table slot holds a default OpCode whose Name is null, so a byte that
                // is no known opcode stops the walk instead of being skipped.
                if (op.Name == null)
                    throw new InvalidOperationException($"unknown opcode 0x{b0:X2} at IL_{p - 1:X4} in {m.Name}");
                Add(ref h, op.Name);
                switch (op.OperandType)
                {
                    case OperandType.InlineNone: break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        // One-byte operands: short branch offsets, small constants and local or
                        // argument numbers.
                        Add(ref h, il[p]); p += 1; break;
                    case OperandType.InlineVar:
                        Add(ref h, il[p]); Add(ref h, il[p + 1]); p += 2; break;
                    case OperandType.InlineBrTarget:
                    case OperandType.InlineI:
                    case OperandType.ShortInlineR:
                        Add(ref h, BitConverter.ToInt32(il, p)); p += 4; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        // Eight-byte constants are hashed as two 32-bit halves, low half first.
                        Add(ref h, BitConverter.ToInt32(il, p)); Add(ref h, BitConverter.ToInt32(il, p + 4)); p += 8; break;
                    case OperandType.InlineString:
                        // The literal's text is hashed with its own prefix, so it cannot match a
                        // member name of the same text.
                        Add(ref h, "S:" + mod.ResolveString(BitConverter.ToInt32(il, p))); p += 4; break;
                    case OperandType.InlineSig:
                        // Standalone signatures are hashed as their raw bytes rather than resolved
                        // to names.
                        foreach (var b in mod.ResolveSignature(BitConverter.ToInt32(il, p))) Add(ref h, b);
                        p += 4; break;
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineType:
                    case OperandType.InlineTok:
                        Add(ref h, MemberName(mod.ResolveMember(BitConverter.ToInt32(il, p), typeArgs, methArgs)));
                        p += 4; break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a count followed by that many 32-bit targets. The
                        // count is hashed first and also drives the loop that reads the targets.
                        int n = BitConverter.ToInt32(il, p); p += 4; Add(ref h, n);
                        for (int i = 0; i < n; i++) { Add(ref h, BitConverter.ToInt32(il, p)); p += 4; }
                        break;
                    default:
                        throw new InvalidOperationException($"operand type {op.OperandType} not handled");
                }
            }
        }

        /// <summary>
        /// Builds a kind-prefixed text. For example, static int Foo(string) on System.X gives
        /// "M:System.X::Foo(System.String):System.Int32". Constructors are not MethodInfo, so they
        /// have no return part.
        /// </summary>
        public static string MemberName(MemberInfo mi)
        {
            var type = mi as Type;
            if (type != null) return "T:" + TypeName(type);
            var field = mi as FieldInfo;
            if (field != null) return "F:" + TypeName(field.DeclaringType) + "::" + field.Name + ":" + TypeName(field.FieldType);
            var method = mi as MethodBase;
            if (method != null)
            {
                var sb = new StringBuilder("M:").Append(TypeName(method.DeclaringType)).Append("::").Append(method.Name);
                if (method.IsGenericMethod)
                {
                    sb.Append('<');
                    var ga = method.GetGenericArguments();
                    for (int i = 0; i < ga.Length; i++) { if (i > 0) sb.Append(','); sb.Append(TypeName(ga[i])); }
                    sb.Append('>');
                }
                sb.Append('(');
                var ps = method.GetParameters();
                for (int i = 0; i < ps.Length; i++) { if (i > 0) sb.Append(','); sb.Append(TypeName(ps[i].ParameterType)); }
                sb.Append(')');
                var mm = method as MethodInfo;
                if (mm != null) sb.Append(':').Append(TypeName(mm.ReturnType));
                return sb.ToString();
            }
            // Other member kinds are named by kind, declaring type and name; null gives "null".
            return (mi == null ? "null" : mi.MemberType + ":" + TypeName(mi.DeclaringType) + "::" + mi.Name);
        }

        // A compact, culture-stable name for a type; enough to tell signatures apart.
        public static string TypeName(Type t)
        {
            if (t == null) return "null";
            if (t.IsByRef) return TypeName(t.GetElementType()) + "&";
            if (t.IsPointer) return TypeName(t.GetElementType()) + "*";
            // Rank is shown by commas: a rank-2 int array is "System.Int32[,]" and a rank-1 array
            // is "System.Int32[]".
            if (t.IsArray) return TypeName(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            // Generic parameters are named by position: "!0" for the type's first and "!!0" for
            // the method's first.
            if (t.IsGenericParameter) return (t.DeclaringMethod != null ? "!!" : "!") + t.GenericParameterPosition;
            if (t.IsGenericType && !t.IsGenericTypeDefinition)
            {
                var sb = new StringBuilder(TypeName(t.GetGenericTypeDefinition())).Append('<');
                var ga = t.GetGenericArguments();
                for (int i = 0; i < ga.Length; i++) { if (i > 0) sb.Append(','); sb.Append(TypeName(ga[i])); }
                return sb.Append('>').ToString();
            }
            // Nested types print as Outer+Inner, with the outer name built recursively.
            if (t.IsNested) return TypeName(t.DeclaringType) + "+" + t.Name;
            return string.IsNullOrEmpty(t.Namespace) ? t.Name : t.Namespace + "." + t.Name;
        }

        /// <summary>
        /// One FNV-1a step: xor in the byte, then multiply by the FNV prime, wrapping on overflow.
        /// </summary>
        static void Add(ref ulong h, byte b) { unchecked { h = (h ^ b) * 1099511628211UL; } }
        /// <summary>
        /// Four bytes, least significant first.
        /// </summary>
        static void Add(ref ulong h, int v) { Add(ref h, (byte)v); Add(ref h, (byte)(v >> 8)); Add(ref h, (byte)(v >> 16)); Add(ref h, (byte)(v >> 24)); }
        static void Add(ref ulong h, string s)
        {
            // Each char is added as two bytes, low first. The trailing 0xFF separates strings, so
            // "ab" then "c" hashes differently from "a" then "bc".
            for (int i = 0; i < s.Length; i++) { Add(ref h, (byte)s[i]); Add(ref h, (byte)(s[i] >> 8)); }
            Add(ref h, (byte)0xFF);
        }
    }
}
