// Stands in for the IL2CPP runtime inside the game's GameAssembly.dll: the domain, images,
// classes, methods and fields, objects in unmanaged memory laid out as the runtime lays them
// (16-byte header, m_CachedPtr at 16, boxed values after the header, strings and arrays), GC
// handles, icall lookup and runtime_invoke. The engine's classes, methods and icalls are declared
// in Engine.cs; the exports reach this file through native/gameassembly.c.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RF4GameStub;

/// <summary>A managed method's body: the instance (0 for static methods, the value's address
/// for a value-type receiver) and the argument slots as runtime_invoke passes them.</summary>
internal unsafe delegate nint Body(nint self, nint* args);

internal sealed class Image
{
    public nint Ptr, Assembly, NamePtr;
    public string Name = "";
    public readonly Dictionary<(string, string), Klass> Classes = new();
}

internal sealed class Klass
{
    public nint Ptr, NamePtr, TypePtr, TypeNamePtr, TypeObj, Statics;
    public string Ns = "", Name = "";
    public Klass? Parent;
    public Image Image = null!;
    /// <summary>Size of the value for value types, 0 for reference types.</summary>
    public int ValueSize;
    public readonly List<Method> Methods = new();
    public readonly List<Field> Fields = new();
    public string FullName => Ns.Length == 0 ? Name : Ns + "." + Name;
    public bool Is(Klass? k)
    {
        for (var c = this; c != null; c = c.Parent) if (c == k) return true;
        return false;
    }
}

internal sealed class Method
{
    public nint Ptr, NamePtr;
    public string Name = "";
    public Klass Owner = null!;
    public Klass[] Params = [];
    public Body Body = null!;
}

internal sealed class Field
{
    public nint Ptr;
    public string Name = "";
    public int Offset, Size;
    public bool Static;
    public Klass Owner = null!;
}

/// <summary>An object the runtime allocated. Engine objects keep their state here and expose
/// only the memory the mod reads (header and m_CachedPtr).</summary>
internal unsafe class Obj
{
    public nint P;
    public Klass K = null!;
    public string Name = "";
    /// <summary>Generic property store: byte[] for values, nint for object references.</summary>
    public readonly Dictionary<string, object> Props = new();
    public bool Alive
    {
        get => *(nint*)(P + 16) != 0;
        // Setting Alive stores the object's own address in m_CachedPtr as a non-zero marker. In
        // Unity this field holds the address of the native engine object.
        set => *(nint*)(P + 16) = value ? P : 0;
    }
}

internal static unsafe class Runtime
{
    /// <summary>Every export and icall runs under this lock, so the mod's threads and the frame
    /// loop see one consistent engine state.</summary>
    public static readonly object Gate = new();
    public static nint Domain;
    public static readonly List<Image> Images = new();
    public static readonly Dictionary<nint, Obj> Objects = new();
    public static readonly Dictionary<string, Klass> ByName = new();
    public static readonly Dictionary<string, nint> Icalls = new();
    private static readonly Dictionary<nint, Klass> _classes = new(), _types = new();
    private static readonly Dictionary<nint, Method> _methods = new();
    private static readonly Dictionary<nint, Field> _fields = new();
    private static readonly Dictionary<uint, nint> _gcHandles = new();
    private static uint _nextHandle;
    private static nint _assemblyList;
    [ThreadStatic] private static nint _attachedThread;

    public static Klass StringClass = null!, TypeClass = null!, ArrayClass = null!, ObjectClass = null!;

    /// <summary>
    /// Memory here is zero-filled by NativeMemory and nothing in this stub ever frees it, unlike
    /// IL2CPP, whose objects live on a garbage-collected heap.
    /// </summary>
    public static nint Alloc(int size) => (nint)NativeMemory.AllocZeroed((nuint)size);
    public static nint CStr(string s) => Marshal.StringToCoTaskMemUTF8(s);

    public static Image AddImage(string name)
    {
        var img = new Image { Ptr = Alloc(16), Assembly = Alloc(16), Name = name, NamePtr = CStr(name) };
        Images.Add(img);
        return img;
    }

    public static Klass AddClass(Image img, string ns, string name, Klass? parent, int valueSize = 0)
    {
        var k = new Klass { Ptr = Alloc(16), Ns = ns, Name = name, Parent = parent, Image = img, ValueSize = valueSize, NamePtr = CStr(name), TypePtr = Alloc(16), Statics = Alloc(64) };
        k.TypeNamePtr = CStr(k.FullName);
        img.Classes[(ns, name)] = k;
        ByName[k.FullName] = k;
        _classes[k.Ptr] = k;
        _types[k.TypePtr] = k;
        return k;
    }

    public static Klass Class(string fullName) => ByName[fullName];

    /// <summary>Declares a method; parameter types are full type names separated by commas.</summary>
    public static void AddMethod(Klass k, string name, string paramTypes, Body body, nint code = 0)
    {
        // A MethodInfo here is 32 zeroed bytes, and only its first field, methodPointer, is filled
        // in. IL2CPP's MethodInfo carries many more fields after it.
        var m = new Method { Ptr = Alloc(32), Name = name, NamePtr = CStr(name), Owner = k, Body = body };
        m.Params = paramTypes.Length == 0 ? [] : paramTypes.Split(',').Select(t => ByName[t.Trim()]).ToArray();
        // methodPointer, the compiled code, is the MethodInfo's first field.
        *(nint*)m.Ptr = code;
        k.Methods.Add(m);
        _methods[m.Ptr] = m;
    }

    public static void AddField(Klass k, string name, int offset, int size, bool isStatic = false)
    {
        var f = new Field { Ptr = Alloc(16), Name = name, Offset = offset, Size = size, Static = isStatic, Owner = k };
        k.Fields.Add(f);
        _fields[f.Ptr] = f;
    }

    // ---- objects ----

    /// <summary>Allocates an object of class k: header (klass, monitor), then m_CachedPtr for
    /// engine objects, which stays 0 until the object is created on the engine side.</summary>
    public static T New<T>(Klass k, T o, int extra = 8) where T : Obj
    {
        o.P = Alloc(16 + extra);
        o.K = k;
        *(nint*)o.P = k.Ptr;
        Objects[o.P] = o;
        return o;
    }

    public static T Get<T>(nint p) where T : Obj
    {
        if (p == 0 || !Objects.TryGetValue(p, out var o)) throw new NullReferenceException();
        return (T)o;
    }

    public static nint Box(Klass k, ReadOnlySpan<byte> value)
    {
        nint p = Alloc(16 + Math.Max(value.Length, 8));
        *(nint*)p = k.Ptr;
        value.CopyTo(new Span<byte>((void*)(p + 16), value.Length));
        return p;
    }

    public static nint Box<T>(string typeName, T value) where T : unmanaged
        => Box(ByName[typeName], new ReadOnlySpan<byte>(&value, sizeof(T)));

    public static nint NewString(string s)
    {
        nint p = Alloc(20 + 2 * s.Length + 2);
        *(nint*)p = StringClass.Ptr;
        *(int*)(p + 16) = s.Length;
        s.AsSpan().CopyTo(new Span<char>((void*)(p + 20), s.Length));
        return p;
    }

    public static string ReadString(nint p) => p == 0 ? "" : new string((char*)(p + 20), 0, *(int*)(p + 16));

    public static int ElementSize(Klass k) => k.ValueSize > 0 ? k.ValueSize : 8;

    public static nint NewArray(Klass element, int length)
    {
        nint p = Alloc(32 + ElementSize(element) * length);
        *(nint*)p = ArrayClass.Ptr;
        *(nint*)(p + 24) = length;
        return p;
    }

    public static nint NewObjectArray(Klass element, IReadOnlyList<Obj> items)
    {
        nint p = NewArray(element, items.Count);
        for (int i = 0; i < items.Count; i++) *(nint*)(p + 32 + 8 * i) = items[i].P;
        return p;
    }

    public static nint TypeObject(Klass k)
    {
        if (k.TypeObj == 0)
        {
            // A RuntimeType holds its Il2CppType* right after the header.
            var t = New(Class("System.RuntimeType"), new Obj { Name = k.FullName });
            *(nint*)(t.P + 16) = k.TypePtr;
            k.TypeObj = t.P;
        }
        return k.TypeObj;
    }

    public static Klass TypeOf(nint typeObj) => _types[*(nint*)(Get<Obj>(typeObj).P + 16)];

    // ---- exports of GameAssembly (see native/gameassembly.c) ----

    private static nint ExceptionObject(Exception e)
    {
        string name = e.GetType().FullName ?? "System.Exception";
        if (!ByName.TryGetValue(name, out var k)) k = AddClass(Images[0], e.GetType().Namespace ?? "", e.GetType().Name, Class("System.Exception"));
        Console.Error.WriteLine("RF4GameStub: managed exception " + name + ": " + e.Message);
        return New(k, new Obj()).P;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint DomainGet() => Domain;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ThreadCurrent() => _attachedThread;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ThreadAttach(nint domain) => Attach();

    public static nint Attach() => _attachedThread = _attachedThread != 0 ? _attachedThread : Alloc(16);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint DomainGetAssemblies(nint domain, nuint* count)
    {
        *count = (nuint)Images.Count;
        return _assemblyList;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint AssemblyGetImage(nint assembly) => Images.FirstOrDefault(i => i.Assembly == assembly)?.Ptr ?? 0;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ImageGetName(nint image) => Images.FirstOrDefault(i => i.Ptr == image)?.NamePtr ?? 0;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ClassFromName(nint image, byte* ns, byte* name)
    {
        lock (Gate)
        {
            var img = Images.FirstOrDefault(i => i.Ptr == image);
            return img != null && img.Classes.TryGetValue((Utf8(ns), Utf8(name)), out var k) ? k.Ptr : 0;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ClassGetName(nint klass)
    {
        lock (Gate) return _classes.TryGetValue(klass, out var k) ? k.NamePtr : 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ClassGetType(nint klass)
    {
        lock (Gate) return _classes.TryGetValue(klass, out var k) ? k.TypePtr : 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ClassGetFieldFromName(nint klass, byte* name)
    {
        string n = Utf8(name);
        // Like the runtime, the search goes on into the base classes.
        lock (Gate)
            for (_classes.TryGetValue(klass, out var k); k != null; k = k.Parent)
                foreach (var f in k.Fields) if (f.Name == n) return f.Ptr;
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ClassGetMethodFromName(nint klass, byte* name, int argc)
    {
        string n = Utf8(name);
        lock (Gate)
            for (_classes.TryGetValue(klass, out var k); k != null; k = k.Parent)
                foreach (var m in k.Methods) if (m.Name == n && (argc < 0 || m.Params.Length == argc)) return m.Ptr;
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ClassGetMethods(nint klass, nint* iter)
    {
        // The iterator holds the index of the next method plus one; only the class's own methods
        // are listed, as the runtime does.
        lock (Gate)
        {
            if (!_classes.TryGetValue(klass, out var k) || (int)*iter >= k.Methods.Count) return 0;
            return k.Methods[(int)(*iter)++].Ptr;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint MethodGetName(nint method) => _methods.TryGetValue(method, out var m) ? m.NamePtr : 0;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint MethodGetParamCount(nint method) => _methods.TryGetValue(method, out var m) ? (uint)m.Params.Length : 0;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint MethodGetParam(nint method, uint index)
        => _methods.TryGetValue(method, out var m) && index < m.Params.Length ? m.Params[index].TypePtr : 0;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint TypeGetName(nint type)
    {
        lock (Gate) return _types.TryGetValue(type, out var k) ? k.TypeNamePtr : 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint TypeGetObject(nint type)
    {
        lock (Gate) return _types.TryGetValue(type, out var k) ? TypeObject(k) : 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void FieldGetValue(nint obj, nint field, void* outValue)
    {
        if (_fields.TryGetValue(field, out var f)) Buffer.MemoryCopy((void*)(obj + f.Offset), outValue, f.Size, f.Size);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void FieldSetValue(nint obj, nint field, void* value)
    {
        if (_fields.TryGetValue(field, out var f)) Buffer.MemoryCopy(value, (void*)(obj + f.Offset), f.Size, f.Size);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void FieldStaticGetValue(nint field, void* outValue)
    {
        if (_fields.TryGetValue(field, out var f)) Buffer.MemoryCopy((void*)(f.Owner.Statics + f.Offset), outValue, f.Size, f.Size);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint GcHandleNew(nint obj, byte pinned)
    {
        lock (Gate)
        {
            // Handles are plain counters starting at 1, and the pinned flag is ignored. In IL2CPP
            // that flag selects a pinned handle type, and the handle keeps the object alive for
            // the collector.
            _gcHandles[++_nextHandle] = obj;
            return _nextHandle;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void GcHandleFree(uint handle)
    {
        lock (Gate) _gcHandles.Remove(handle);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ResolveIcall(byte* name)
    {
        return Icalls.GetValueOrDefault(Utf8(name));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ObjectNew(nint klass)
    {
        lock (Gate) return _classes.TryGetValue(klass, out var k) ? Engine.Allocate(k).P : 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ObjectUnbox(nint obj) => obj + 16;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ObjectGetClass(nint obj) => obj == 0 ? 0 : *(nint*)obj;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint RuntimeInvoke(nint method, nint obj, nint* args, nint* exc)
    {
        lock (Gate)
        {
            try
            {
                if (exc != null) *exc = 0;
                var m = _methods[method];
                // An engine object whose native side is gone throws, as the engine's bindings do.
                if (obj != 0 && m.Name != ".ctor" && Objects.TryGetValue(obj, out var o) && o.K.Is(Engine.UnityObject) && !o.Alive)
                    throw new NullReferenceException(m.Owner.Name + "." + m.Name + " on a destroyed object");
                // The declared Body runs directly, not the code stored in methodPointer at the
                // MethodInfo's start, so a redirected pointer is not followed through this export.
                // IL2CPP's invoke calls the method's compiled code.
                return m.Body(obj, args);
            }
            catch (Exception e)
            {
                // When exc is null, the exception is swallowed and 0 is returned. IL2CPP raises
                // the exception instead when no exc slot is given.
                if (exc != null) *exc = ExceptionObject(e);
                return 0;
            }
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint StringNew(byte* utf8) => NewString(Utf8(utf8));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int StringLength(nint str) => *(int*)(str + 16);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint StringChars(nint str) => str + 20;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static nint ArrayNew(nint elementClass, nuint length)
    {
        lock (Gate) return _classes.TryGetValue(elementClass, out var k) ? NewArray(k, (int)length) : 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint ArrayLength(nint arr) => (uint)*(nint*)(arr + 24);

    private static string Utf8(byte* s) => Marshal.PtrToStringUTF8((nint)s) ?? "";

    /// <summary>Creates the domain's assembly list and registers every export with the native
    /// library that stands in for GameAssembly.</summary>
    public static void Start(nint gameAssembly)
    {
        _assemblyList = Alloc(8 * Images.Count);
        for (int i = 0; i < Images.Count; i++) ((nint*)_assemblyList)[i] = Images[i].Assembly;
        Domain = Alloc(16);
        Attach();
        Native.Register(gameAssembly, new()
        {
            ["il2cpp_domain_get"] = (nint)(delegate* unmanaged[Cdecl]<nint>)&DomainGet,
            ["il2cpp_thread_current"] = (nint)(delegate* unmanaged[Cdecl]<nint>)&ThreadCurrent,
            ["il2cpp_thread_attach"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&ThreadAttach,
            ["il2cpp_domain_get_assemblies"] = (nint)(delegate* unmanaged[Cdecl]<nint, nuint*, nint>)&DomainGetAssemblies,
            ["il2cpp_assembly_get_image"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&AssemblyGetImage,
            ["il2cpp_image_get_name"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&ImageGetName,
            ["il2cpp_class_from_name"] = (nint)(delegate* unmanaged[Cdecl]<nint, byte*, byte*, nint>)&ClassFromName,
            ["il2cpp_class_get_name"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&ClassGetName,
            ["il2cpp_class_get_type"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&ClassGetType,
            ["il2cpp_class_get_field_from_name"] = (nint)(delegate* unmanaged[Cdecl]<nint, byte*, nint>)&ClassGetFieldFromName,
            ["il2cpp_class_get_method_from_name"] = (nint)(delegate* unmanaged[Cdecl]<nint, byte*, int, nint>)&ClassGetMethodFromName,
            ["il2cpp_class_get_methods"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint*, nint>)&ClassGetMethods,
            ["il2cpp_method_get_name"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&MethodGetName,
            ["il2cpp_method_get_param_count"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint>)&MethodGetParamCount,
            ["il2cpp_method_get_param"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint, nint>)&MethodGetParam,
            ["il2cpp_type_get_name"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&TypeGetName,
            ["il2cpp_type_get_object"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&TypeGetObject,
            ["il2cpp_field_get_value"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, void*, void>)&FieldGetValue,
            ["il2cpp_field_set_value"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, void*, void>)&FieldSetValue,
            ["il2cpp_field_static_get_value"] = (nint)(delegate* unmanaged[Cdecl]<nint, void*, void>)&FieldStaticGetValue,
            ["il2cpp_gchandle_new"] = (nint)(delegate* unmanaged[Cdecl]<nint, byte, uint>)&GcHandleNew,
            ["il2cpp_gchandle_free"] = (nint)(delegate* unmanaged[Cdecl]<uint, void>)&GcHandleFree,
            ["il2cpp_resolve_icall"] = (nint)(delegate* unmanaged[Cdecl]<byte*, nint>)&ResolveIcall,
            ["il2cpp_object_new"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&ObjectNew,
            ["il2cpp_object_unbox"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&ObjectUnbox,
            ["il2cpp_object_get_class"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&ObjectGetClass,
            ["il2cpp_runtime_invoke"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint*, nint*, nint>)&RuntimeInvoke,
            ["il2cpp_string_new"] = (nint)(delegate* unmanaged[Cdecl]<byte*, nint>)&StringNew,
            ["il2cpp_string_length"] = (nint)(delegate* unmanaged[Cdecl]<nint, int>)&StringLength,
            ["il2cpp_string_chars"] = (nint)(delegate* unmanaged[Cdecl]<nint, nint>)&StringChars,
            ["il2cpp_array_new"] = (nint)(delegate* unmanaged[Cdecl]<nint, nuint, nint>)&ArrayNew,
            ["il2cpp_array_length"] = (nint)(delegate* unmanaged[Cdecl]<nint, uint>)&ArrayLength,
        });
    }
}

/// <summary>Loads a stand-in native library and fills its export table.</summary>
internal static unsafe class Native
{
    public static nint Load(string fileName)
    {
        string path = Path.Combine(AppContext.BaseDirectory, fileName);
        if (!File.Exists(path)) throw new FileNotFoundException("Native stand-in library missing; run stubs/game/build-native.sh before building RF4GameStub.", path);
        return NativeLibrary.Load(path);
    }

    public static void Register(nint lib, Dictionary<string, nint> exports)
    {
        var register = (delegate* unmanaged[Cdecl]<byte*, nint, int>)NativeLibrary.GetExport(lib, "stub_register");
        foreach (var (name, fn) in exports)
        {
            nint n = Marshal.StringToCoTaskMemUTF8(name);
            if (register((byte*)n, fn) == 0) throw new InvalidOperationException("No native export named " + name);
            Marshal.FreeCoTaskMem(n);
        }
    }
}
