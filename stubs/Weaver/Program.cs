// Build tool, not part of the board: joins every native (InternalCall) method of the library to its
// firmware stand-in, Firmware.<Namespace_Type>.<Method>, as shared/DESIGN.md lays out.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

/// <summary>
/// Rewrites the given assembly with Mono.Cecil, and does nothing when it has no InternalCall
/// methods. Each InternalCall method loses that flag. It gets a body that passes this and its
/// arguments to a static method of the matching top-level Firmware class; constructors first call
/// their base constructor and match a method named _ctor. When no such method has the same name,
/// parameter types and return type, the body throws NotSupportedException instead.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Weaver <assembly>");
            return 2;
        }
        bool hasSymbols = System.IO.File.Exists(System.IO.Path.ChangeExtension(args[0], ".pdb"));
        using (ModuleDefinition module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = hasSymbols }))
        {
            List<MethodDefinition> natives = AllTypes(module.Types)
                .SelectMany(t => t.Methods)
                .Where(m => (m.ImplAttributes & MethodImplAttributes.InternalCall) != 0)
                .ToList();
            if (natives.Count == 0) return 0;

            Dictionary<string, TypeDefinition> firmware = AllTypes(module.Types)
                .Where(t => t.Namespace == "Firmware" && t.DeclaringType == null)
                .ToDictionary(t => t.Name);
            int missing = 0;
            foreach (MethodDefinition native in natives)
            {
                MethodDefinition standIn = FindStandIn(native, firmware);
                native.ImplAttributes &= ~MethodImplAttributes.InternalCall;
                if (standIn == null)
                {
                    Console.WriteLine("warning: no stand-in for " + native.FullName);
                    WriteThrowingBody(native);
                    missing++;
                }
                else
                {
                    WriteCallingBody(native, standIn);
                }
            }
            module.Write(new WriterParameters { WriteSymbols = hasSymbols });
            Console.WriteLine("Weaver: " + (natives.Count - missing) + " of " + natives.Count + " natives joined to their firmware stand-ins");
        }
        return 0;
    }

    static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types)
    {
        foreach (TypeDefinition type in types)
        {
            yield return type;
            foreach (TypeDefinition nested in AllTypes(type.NestedTypes)) yield return nested;
        }
    }

    /// <summary>The stand-in's class name: the type's full name with dots and '/' turned into '_'.</summary>
    static string StandInClassName(TypeDefinition type)
    {
        return type.FullName.Replace('.', '_').Replace('/', '_');
    }

    static MethodDefinition FindStandIn(MethodDefinition native, Dictionary<string, TypeDefinition> firmware)
    {
        TypeDefinition standInClass;
        if (!firmware.TryGetValue(StandInClassName(native.DeclaringType), out standInClass)) return null;

        string name = native.IsConstructor ? "_ctor" : native.Name;
        List<string> expected = new List<string>();
        if (native.HasThis) expected.Add(native.DeclaringType.FullName);
        expected.AddRange(native.Parameters.Select(p => p.ParameterType.FullName));
        string returns = native.IsConstructor ? "System.Void" : native.ReturnType.FullName;

        return standInClass.Methods.FirstOrDefault(m =>
            m.Name == name && m.IsStatic && m.ReturnType.FullName == returns &&
            m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(expected));
    }

    static void WriteCallingBody(MethodDefinition native, MethodDefinition standIn)
    {
        ILProcessor il = native.Body.GetILProcessor();
        if (native.IsConstructor)
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, BaseConstructor(native));
        }
        int count = native.Parameters.Count + (native.HasThis ? 1 : 0);
        for (int i = 0; i < count; i++)
        {
            il.Emit(OpCodes.Ldarg, i);
        }
        il.Emit(OpCodes.Call, standIn);
        il.Emit(OpCodes.Ret);
    }

    static MethodReference BaseConstructor(MethodDefinition native)
    {
        ModuleDefinition module = native.Module;
        MethodReference ctor = new MethodReference(".ctor", module.TypeSystem.Void, native.DeclaringType.BaseType);
        ctor.HasThis = true;
        return ctor;
    }

    static void WriteThrowingBody(MethodDefinition native)
    {
        ModuleDefinition module = native.Module;
        TypeReference exception = new TypeReference("System", "NotSupportedException", module, module.TypeSystem.CoreLibrary);
        MethodReference ctor = new MethodReference(".ctor", module.TypeSystem.Void, exception);
        ctor.HasThis = true;
        ctor.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));

        ILProcessor il = native.Body.GetILProcessor();
        il.Emit(OpCodes.Ldstr, "No firmware stand-in for " + native.FullName);
        il.Emit(OpCodes.Newobj, ctor);
        il.Emit(OpCodes.Throw);
    }
}
