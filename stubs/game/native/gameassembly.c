/* Stands in for the game's GameAssembly.dll: the IL2CPP runtime exports the mod's Il2CppApi
 * imports, with the real names and shapes, each forwarded to the C# game stand-in. */
#include "stub.h"

#define IL2CPP(X, V) \
    X(intptr_t, il2cpp_domain_get, (void), ()) \
    X(intptr_t, il2cpp_thread_current, (void), ()) \
    X(intptr_t, il2cpp_thread_attach, (intptr_t domain), (domain)) \
    X(intptr_t, il2cpp_domain_get_assemblies, (intptr_t domain, size_t *count), (domain, count)) \
    X(intptr_t, il2cpp_assembly_get_image, (intptr_t assembly), (assembly)) \
    X(intptr_t, il2cpp_image_get_name, (intptr_t image), (image)) \
    X(intptr_t, il2cpp_class_from_name, (intptr_t image, const char *ns, const char *name), (image, ns, name)) \
    X(intptr_t, il2cpp_class_get_name, (intptr_t klass), (klass)) \
    X(intptr_t, il2cpp_class_get_type, (intptr_t klass), (klass)) \
    X(intptr_t, il2cpp_class_get_field_from_name, (intptr_t klass, const char *name), (klass, name)) \
    X(intptr_t, il2cpp_class_get_method_from_name, (intptr_t klass, const char *name, int argc), (klass, name, argc)) \
    X(intptr_t, il2cpp_class_get_methods, (intptr_t klass, intptr_t *iter), (klass, iter)) \
    X(intptr_t, il2cpp_method_get_name, (intptr_t method), (method)) \
    X(uint32_t, il2cpp_method_get_param_count, (intptr_t method), (method)) \
    X(intptr_t, il2cpp_method_get_param, (intptr_t method, uint32_t index), (method, index)) \
    X(intptr_t, il2cpp_type_get_name, (intptr_t type), (type)) \
    X(intptr_t, il2cpp_type_get_object, (intptr_t type), (type)) \
    V(il2cpp_field_get_value, (intptr_t obj, intptr_t field, void *out), (obj, field, out)) \
    V(il2cpp_field_set_value, (intptr_t obj, intptr_t field, void *value), (obj, field, value)) \
    V(il2cpp_field_static_get_value, (intptr_t field, void *out), (field, out)) \
    X(uint32_t, il2cpp_gchandle_new, (intptr_t obj, uint8_t pinned), (obj, pinned)) \
    V(il2cpp_gchandle_free, (uint32_t handle), (handle)) \
    X(intptr_t, il2cpp_resolve_icall, (const char *name), (name)) \
    X(intptr_t, il2cpp_object_new, (intptr_t klass), (klass)) \
    X(intptr_t, il2cpp_object_unbox, (intptr_t obj), (obj)) \
    X(intptr_t, il2cpp_object_get_class, (intptr_t obj), (obj)) \
    X(intptr_t, il2cpp_runtime_invoke, (intptr_t method, intptr_t obj, intptr_t *params, intptr_t *exc), (method, obj, params, exc)) \
    X(intptr_t, il2cpp_string_new, (const char *utf8), (utf8)) \
    X(int32_t, il2cpp_string_length, (intptr_t str), (str)) \
    X(intptr_t, il2cpp_string_chars, (intptr_t str), (str)) \
    X(intptr_t, il2cpp_array_new, (intptr_t elementClass, size_t length), (elementClass, length)) \
    X(uint32_t, il2cpp_array_length, (intptr_t arr), (arr))

STUB_LIBRARY(IL2CPP)
