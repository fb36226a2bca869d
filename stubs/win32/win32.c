/* Stand-in for the Windows API (kernel32.dll, user32.dll) that browser-host.cs calls, for Mono on Linux.
   App.config maps both DLL names here. GetStdHandle has Mono open /proc/self/fd/0 or /1 again through
   System.IO.File.Open, with the embedding API that the mono executable exports, and returns that stream's Handle,
   since Mono's FileStream accepts only a descriptor it opened itself. The window calls do nothing and succeed. */
#include <stdint.h>
typedef void *Mono;
Mono mono_get_corlib(void);
Mono mono_domain_get(void);
Mono mono_class_from_name(Mono image, const char *space, const char *name);
Mono mono_class_get_method_from_name(Mono type, const char *name, int count);
Mono mono_string_new(Mono domain, const char *text);
Mono mono_runtime_invoke(Mono method, Mono target, void **arguments, Mono *error);
Mono mono_object_unbox(Mono value);
uint32_t mono_gchandle_new(Mono value, int pinned);

intptr_t GetStdHandle(int handle) {
  Mono file = mono_class_from_name(mono_get_corlib(), "System.IO", "File");
  Mono stream_type = mono_class_from_name(mono_get_corlib(), "System.IO", "FileStream");
  /* File.Open(path, FileMode.Open, FileAccess.Read or Write, FileShare.ReadWrite): a terminal is one file for both. */
  int mode = 3, access = handle == -10 ? 1 : 2, share = 3;
  void *arguments[] = { mono_string_new(mono_domain_get(), handle == -10 ? "/proc/self/fd/0" : "/proc/self/fd/1"), &mode, &access, &share };
  Mono error = 0;
  Mono stream = mono_runtime_invoke(mono_class_get_method_from_name(file, "Open", 4), 0, arguments, &error);
  if (error || !stream) return 0;
  mono_gchandle_new(stream, 0);
  return *(intptr_t *)mono_object_unbox(mono_runtime_invoke(mono_class_get_method_from_name(stream_type, "get_Handle", 0), stream, 0, 0));
}

intptr_t SetParent(intptr_t child, intptr_t parent) { return parent; }
int SetWindowLong(intptr_t window, int index, int value) { return value; }
int SetProcessDpiAwarenessContext(intptr_t context) { return 1; }
