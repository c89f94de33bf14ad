/*
 * Reads addresses out of the static NativeMethodInfoPtr_ and NativeFieldInfoPtr_ fields that
 * Il2CppInterop generates. For a method, the field holds a pointer to method info, and the first
 * pointer-sized word there is taken as the code address. DumpFunction copies raw bytes from that
 * address into files, Slot only reports both addresses, and DumpSymbols writes one line per method
 * or field of every matching type. All three walk the same assembly-filtered type list from
 * AllTypes and keep no state between calls. The output directory must already exist, or the file
 * writes throw.
 */
using Il2CppInterop.Runtime;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SonsVR;

/// Dumps machine code of IL2CPP methods resolved through Il2CppInterop - finds a method's native
/// pointer via the NativeMethodInfoPtr_* fields Il2CppInterop exposes on generated types.
internal static class NativeDump
{
    /// <summary>
    /// Private fields are included along with public ones; instance fields are excluded.
    /// </summary>
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// methodSubstring is matched as a prefix of the field name after NativeMethodInfoPtr_, so
    /// several overloads or similarly named methods can match. Same-named types in different
    /// assemblies are all searched, and each match gets its own file pair.
    /// </summary>
    public static string DumpFunction(string dir, string typeName, string methodSubstring, int bytes)
    {
        var sb = new StringBuilder();
        foreach (var t in AllTypes().Where(t => t.Name == typeName))
        {
            foreach (var f in t.GetFields(Static).Where(f => f.Name.StartsWith("NativeMethodInfoPtr_" + methodSubstring)))
            {
                var info = (IntPtr)f.GetValue(null);
                if (info == IntPtr.Zero) continue;
                // The first word of the method info is read as the code address.
                var func = Marshal.ReadIntPtr(info);
                var code = new byte[bytes];
                // Copies exactly the requested number of bytes starting at the code address.
                Marshal.Copy(func, code, 0, bytes);
                // For example, type weaponInfo and field NativeMethodInfoPtr_DoImpact give
                // fn_weaponInfo_DoImpact.bin and .txt; repeated dumps overwrite them.
                var name = "fn_" + typeName + "_" + f.Name.Substring("NativeMethodInfoPtr_".Length);
                File.WriteAllBytes(Path.Combine(dir, name + ".bin"), code);
                File.WriteAllText(Path.Combine(dir, name + ".txt"), $"0x{func.ToInt64():X}\n");
                sb.Append($"\n   {name} at 0x{func.ToInt64():X}");
            }
        }
        // On success, "dumped" is followed by one indented line per function.
        return sb.Length > 0 ? "dumped" + sb : "no such method";
    }

    /// Where a method's info lives and the code address it holds, for each method of the type whose
    /// name starts with the given text.
    public static string Slot(string typeName, string methodSubstring)
    {
        var sb = new StringBuilder();
        foreach (var t in AllTypes().Where(t => t.Name == typeName))
            foreach (var f in t.GetFields(Static).Where(f => f.Name.StartsWith("NativeMethodInfoPtr_" + methodSubstring)))
            {
                var info = (IntPtr)f.GetValue(null);
                if (info == IntPtr.Zero) continue;
                // Unlike the symbol dump, a zero code address is still printed here.
                sb.Append($"\n   {f.Name.Substring("NativeMethodInfoPtr_".Length)} info=0x{info.ToInt64():X} code=0x{Marshal.ReadIntPtr(info).ToInt64():X}");
            }
        return sb.Length > 0 ? "slot" + sb : "no such method";
    }

    /// Writes a symbol index for the whole game (methods + fields) so RVAs can be mapped to names.
    public static string DumpSymbols(string dir)
    {
        int methodCount = 0, fieldCount = 0;
        using var w = new StreamWriter(Path.Combine(dir, "symbols.txt"));
        foreach (var t in AllTypes())
        {
            FieldInfo[] fields;
            // A type whose fields cannot be listed is skipped whole.
            try { fields = t.GetFields(Static); } catch { continue; }
            foreach (var f in fields)
            {
                // A failure on one field drops only that line.
                try
                {
                    // M lines carry the hex code address; F lines carry the hex field offset that
                    // il2cpp_field_get_offset returns.
                    if (f.Name.StartsWith("NativeMethodInfoPtr_"))
                    {
                        var p = (IntPtr)f.GetValue(null);
                        if (p == IntPtr.Zero) continue;
                        var fn = Marshal.ReadIntPtr(p);
                        // Methods whose info holds no code address are left out.
                        if (fn == IntPtr.Zero) continue;
                        w.WriteLine($"M {fn.ToInt64():X} {t.FullName}::{f.Name.Substring("NativeMethodInfoPtr_".Length)}");
                        methodCount++;
                    }
                    else if (f.Name.StartsWith("NativeFieldInfoPtr_"))
                    {
                        var p = (IntPtr)f.GetValue(null);
                        if (p == IntPtr.Zero) continue;
                        var off = IL2CPP.il2cpp_field_get_offset(p);
                        w.WriteLine($"F {off:X} {t.FullName}.{f.Name.Substring("NativeFieldInfoPtr_".Length)}");
                        fieldCount++;
                    }
                }
                catch { }
            }
        }
        return $"symbols: {methodCount} methods, {fieldCount} fields -> {Path.Combine(dir, "symbols.txt")}";
    }

    /// <summary>
    /// Only assemblies named by the prefixes and exact names below are searched; every other
    /// assembly is passed over.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Type> AllTypes()
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = asm.GetName().Name ?? "";
            if (!(name.StartsWith("Sons") || name.StartsWith("UnityEngine") || name.StartsWith("Unity.")
                  || name == "RootMotion" || name == "Endnight" || name == "Il2Cppmscorlib" || name.StartsWith("bolt")))
                continue;
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
            // This is a lazy iterator, so the assemblies are scanned again on every call.
            foreach (var t in types) yield return t;
        }
    }
}
