/*
 * Binds the IL2CPP runtime exports of GameAssembly through P/Invoke and builds lookups for loaded
 * images, classes and methods on top of them. It also adds helpers that invoke methods and move
 * strings and arrays between managed memory and the runtime. Images() is the shared walk over the
 * domain's assemblies; GetImage and FindClassInAllAssemblies stop at the first match, and each of
 * their calls walks the domain again, since nothing is cached. Class pointers from those lookups
 * feed GetMethod or GetMethodExact, whose result goes to Invoke. Each helper checks for a zero
 * pointer first, so a failed step passes 0 down the chain instead of calling the runtime with it.
 */
using System.Runtime.InteropServices;

namespace RF4MultiplayerMod;

/// <summary>
/// The IL2CPP runtime exports of GameAssembly and the lookup helpers built on them. Missing
/// images, classes, methods and null objects give 0, "" or an empty array, never a throw.
/// </summary>
internal static unsafe class Il2CppApi
{
    /// <summary>
    /// Every import below binds to this library name, which is loaded the first time one of them is
    /// called.
    /// </summary>
    private const string Lib = "GameAssembly";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_domain_get();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_thread_current();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_thread_attach(nint domain);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_field_from_name(nint klass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_field_get_value(nint obj, nint field, nint outValue);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_field_set_value(nint obj, nint field, nint value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_field_static_get_value(nint field, nint outValue);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_gchandle_new(nint obj, [MarshalAs(UnmanagedType.I1)] bool pinned);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void il2cpp_gchandle_free(uint handle);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_resolve_icall([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_object_new(nint klass);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_object_unbox(nint obj);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_domain_get_assemblies(nint domain, out nuint count);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_assembly_get_image(nint assembly);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_image_get_name(nint image);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_from_name(nint image, [MarshalAs(UnmanagedType.LPUTF8Str)] string ns, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_method_from_name(nint klass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int argsCount);

    /// <summary>
    /// iter is an opaque cursor: start it at 0 and pass the same variable back on each call until
    /// the method returns 0.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_methods(nint klass, ref nint iter);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_method_get_name(nint method);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_method_get_param_count(nint method);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_method_get_param(nint method, uint index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_type_get_name(nint type);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_type(nint klass);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_type_get_object(nint type);

    /// <summary>
    /// exc receives a pointer to a thrown managed exception object and stays 0 on success; Invoke
    /// relies on this to tell the two cases apart.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_runtime_invoke(nint method, nint obj, nint* args, ref nint exc);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_object_get_class(nint obj);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_class_get_name(nint klass);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_string_new([MarshalAs(UnmanagedType.LPUTF8Str)] string str);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int il2cpp_string_length(nint str);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_string_chars(nint str);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint il2cpp_array_new(nint elementClass, nuint length);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint il2cpp_array_length(nint arr);

    // Element data of an Il2CppArray starts after the header, bounds and max_length.
    private const int ArrayDataOffset = 32;

    /// <summary>Finds a loaded image by its file name, e.g. "UnityEngine.CoreModule.dll".</summary>
    public static nint GetImage(string assemblyFile)
    {
        foreach (nint image in Images())
        {
            // The comparison is exact and case-sensitive, so the caller must include the file
            // extension.
            if (Marshal.PtrToStringUTF8(il2cpp_image_get_name(image)) == assemblyFile) return image;
        }
        return 0;
    }

    public static nint GetClass(string assemblyFile, string ns, string name)
    {
        nint image = GetImage(assemblyFile);
        // Returns early on a missing image so il2cpp_class_from_name is never called with 0.
        return image == 0 ? 0 : il2cpp_class_from_name(image, ns, name);
    }

    /// <summary>The first class with this namespace and name in any loaded image.</summary>
    public static nint FindClassInAllAssemblies(string ns, string name)
    {
        foreach (nint image in Images())
        {
            // Images are tried in the domain's assembly order, so when two images define the same
            // namespace and name, the earlier image wins.
            nint klass = il2cpp_class_from_name(image, ns, name);
            if (klass != 0) return klass;
        }
        return 0;
    }

    /// <summary>
    /// Matches only by name and parameter count, so among overloads of the same arity the runtime
    /// picks one; use GetMethodExact to choose a specific one.
    /// </summary>
    public static nint GetMethod(nint klass, string name, int paramCount)
        => klass == 0 ? 0 : il2cpp_class_get_method_from_name(klass, name, paramCount);

    /// <summary>
    /// The method of <paramref name="klass"/> whose parameter type names equal the given full
    /// names one by one, which tells overloads of the same arity apart.
    /// </summary>
    public static nint GetMethodExact(nint klass, string name, params string[] paramTypeFullNames)
    {
        if (klass == 0) return 0;
        nint iter = 0;
        nint method;
        while ((method = il2cpp_class_get_methods(klass, ref iter)) != 0)
        {
            if (Marshal.PtrToStringUTF8(il2cpp_method_get_name(method)) != name ||
                il2cpp_method_get_param_count(method) != (uint)paramTypeFullNames.Length) continue;
            bool match = true;
            // With no parameter names given the loop body never runs, so the first method with
            // that name and zero parameters matches; otherwise the loop ends at the first
            // differing type name.
            for (int i = 0; i < paramTypeFullNames.Length && match; i++)
            {
                match = Marshal.PtrToStringUTF8(il2cpp_type_get_name(il2cpp_method_get_param(method, (uint)i))) == paramTypeFullNames[i];
            }
            if (match) return method;
        }
        return 0;
    }

    /// <summary>
    /// Calls a managed method. A managed exception is logged under <paramref name="label"/> and
    /// gives 0; value-type results come back boxed.
    /// </summary>
    public static nint Invoke(nint method, nint instance, nint* args, string label)
    {
        if (method == 0) return 0;
        nint exc = 0;
        nint result = il2cpp_runtime_invoke(method, instance, args, ref exc);
        if (exc != 0)
        {
            // Only the exception's class name is logged, not its message or stack.
            ModLog.Warn($"[{label}] managed exception: {Marshal.PtrToStringUTF8(il2cpp_class_get_name(il2cpp_object_get_class(exc)))}");
            // A caller cannot tell a thrown exception from a method that itself returned null,
            // since both give 0.
            return 0;
        }
        return result;
    }

    public static nint NewString(string value) => il2cpp_string_new(value);

    public static string ReadString(nint str)
        => str == 0 ? "" : new string((char*)il2cpp_string_chars(str), 0, il2cpp_string_length(str));

    /// <summary>A new array of <paramref name="elementClass"/> with <paramref name="data"/> copied in.</summary>
    public static nint NewStructArray<T>(nint elementClass, T[] data) where T : unmanaged
    {
        if (elementClass == 0) return 0;
        // T must have the same size and layout as the element class; the copy writes data.Length *
        // sizeof(T) bytes, e.g. three 12-byte structs fill arr+32 through arr+67.
        nint arr = il2cpp_array_new(elementClass, (nuint)data.Length);
        // If the allocation fails, 0 is returned and nothing is copied.
        if (arr != 0) data.AsSpan().CopyTo(new Span<T>((void*)(arr + ArrayDataOffset), data.Length));
        return arr;
    }

    public static nint[] ReadObjectArray(nint arr)
    {
        if (arr == 0) return Array.Empty<nint>();
        // Elements are read as pointer-sized object references; on 64-bit element i sits at arr +
        // 32 + i * 8, so index 2 is read from arr+48.
        var items = new nint[il2cpp_array_length(arr)];
        for (int i = 0; i < items.Length; i++) items[i] = *(nint*)(arr + ArrayDataOffset + i * sizeof(nint));
        return items;
    }

    /// <summary>The managed System.Type object of a class, as GetComponent and its kin expect.</summary>
    public static nint GetSystemTypeObject(nint klass)
        => klass == 0 ? 0 : il2cpp_type_get_object(il2cpp_class_get_type(klass));

    /// <summary>
    /// The iterator is lazy, so a caller that returns on its first match stops the walk there.
    /// </summary>
    private static IEnumerable<nint> Images()
    {
        nint domain = il2cpp_domain_get();
        // A missing domain yields an empty sequence, so every lookup built on Images() then gives
        // 0.
        if (domain == 0) yield break;
        // The result points to a native array of count assembly pointers.
        nint assemblies = il2cpp_domain_get_assemblies(domain, out nuint count);
        for (nuint i = 0; i < count; i++)
        {
            // The byte offset is the index times the pointer size; assemblies whose image comes
            // back 0 are skipped.
            nint image = il2cpp_assembly_get_image(Marshal.ReadIntPtr(assemblies, (int)i * IntPtr.Size));
            if (image != 0) yield return image;
        }
    }
}
