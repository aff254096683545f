"""Does the native host's part: loads GroupDocs.Bridge.dll through hostfxr and calls some of its exports.

Usage: python3 examples/bridge_host.py [build output folder]
(default: src/GroupDocs.Bridge/bin/Debug/net10.0, after `dotnet build`)
"""
import ctypes
import glob
import json
import os
import shutil
import sys
import tempfile

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
OUT = sys.argv[1] if len(sys.argv) > 1 else os.path.join(
    ROOT, "src", "GroupDocs.Bridge", "bin", "Debug", "net10.0")
ASSEMBLY = os.path.join(OUT, "GroupDocs.Bridge.dll")
UNMANAGEDCALLERSONLY_METHOD = ctypes.c_char_p(-1 & (2 ** (8 * ctypes.sizeof(ctypes.c_void_p)) - 1))
HDT_LOAD_ASSEMBLY_AND_GET_FUNCTION_POINTER = 5
libc = ctypes.CDLL(None)
libc.free.argtypes = [ctypes.c_void_p]


def load_hostfxr():
    root = os.environ.get("DOTNET_ROOT") or os.path.dirname(os.path.realpath(shutil.which("dotnet")))
    fxr = sorted(glob.glob(os.path.join(root, "host", "fxr", "*", "libhostfxr.*")))[-1]
    return ctypes.CDLL(fxr)


def load_loader():
    hostfxr = load_hostfxr()
    handle = ctypes.c_void_p()
    config = os.path.join(OUT, "GroupDocs.Bridge.runtimeconfig.json").encode()
    rc = hostfxr.hostfxr_initialize_for_runtime_config(config, None, ctypes.byref(handle))
    if rc != 0:
        raise RuntimeError(f"hostfxr_initialize_for_runtime_config failed: {rc:#x}")
    loader = ctypes.c_void_p()
    rc = hostfxr.hostfxr_get_runtime_delegate(handle, HDT_LOAD_ASSEMBLY_AND_GET_FUNCTION_POINTER, ctypes.byref(loader))
    if rc != 0:
        raise RuntimeError(f"hostfxr_get_runtime_delegate failed: {rc:#x}")
    return ctypes.CFUNCTYPE(ctypes.c_int, ctypes.c_char_p, ctypes.c_char_p, ctypes.c_char_p,
                            ctypes.c_char_p, ctypes.c_void_p, ctypes.POINTER(ctypes.c_void_p))(loader.value)


LOADER = load_loader()


def export(type_name, method, restype, *argtypes):
    ptr = ctypes.c_void_p()
    rc = LOADER(ASSEMBLY.encode(), f"{type_name}, GroupDocs.Bridge".encode(), method.encode(),
                UNMANAGEDCALLERSONLY_METHOD, None, ctypes.byref(ptr))
    if rc != 0:
        raise RuntimeError(f"{method} not found: {rc:#x}")
    return ctypes.CFUNCTYPE(restype, *argtypes)(ptr.value)


I, P = ctypes.c_int, ctypes.c_char_p
OUT_PTR, OUT_LEN = ctypes.POINTER(ctypes.c_void_p), ctypes.POINTER(ctypes.c_int)
NATIVE = "GroupDocs.Bridge.NativeBridge"
MARKDOWN = "GroupDocs.Markdown.Bridge.MarkdownBridge"
initialize = export(NATIVE, "Bridge_Initialize", I)
create_object = export(NATIVE, "Bridge_CreateObject", I, P, I, P, I)
invoke_method = export(NATIVE, "Bridge_InvokeMethod", I, I, P, I, P, I, OUT_PTR, OUT_LEN)
get_property = export(NATIVE, "Bridge_GetProperty", I, I, P, I, OUT_PTR, OUT_LEN)
enumerate_ = export(NATIVE, "Bridge_Enumerate", I, I, OUT_PTR, OUT_LEN)
get_last_error = export(NATIVE, "Bridge_GetLastError", I, OUT_PTR, OUT_LEN)
register_invoker = export(NATIVE, "Bridge_RegisterCallbackInvoker", I, ctypes.c_void_p)
create_image_saving_handler = export(MARKDOWN, "Bridge_CreateImageSavingHandler", I, I)
set_license = export(MARKDOWN, "Bridge_License_SetLicense", I, P, I)


def take_utf8(call, *args):
    """Calls a function that writes UTF-8 JSON to its last two arguments, and frees that buffer."""
    ptr, length = ctypes.c_void_p(), ctypes.c_int()
    if call(*args, ctypes.byref(ptr), ctypes.byref(length)) != 0:
        raise RuntimeError(last_error())
    if not ptr.value:
        return None
    text = ctypes.string_at(ptr.value, length.value).decode()
    libc.free(ptr.value)
    return text


def last_error():
    return take_utf8(get_last_error)


def new(type_name, args=""):
    return create_object(type_name.encode(), len(type_name.encode()), args.encode(), len(args.encode()))


def call(handle, method, args=""):
    return take_utf8(invoke_method, handle, method.encode(), len(method.encode()), args.encode(), len(args.encode()))


def prop(handle, name):
    return take_utf8(get_property, handle, name.encode(), len(name.encode()))


# The host's answers to callbacks: the memory stays the host's, kept here.
_answers = {}
INVOKER_TYPE = ctypes.CFUNCTYPE(I, I, ctypes.c_void_p, I, OUT_PTR, OUT_LEN)


@INVOKER_TYPE
def invoker(callback_id, args_ptr, args_len, result_ptr, result_len):
    request = json.loads(ctypes.string_at(args_ptr, args_len).decode())
    print(f"  host asked (callback {callback_id}): {json.dumps(request)}")
    context = request["context"]
    answer = json.dumps({"output_image_file_name": f"renamed-{context['ImageFileName']}"}).encode()
    _answers[callback_id] = ctypes.create_string_buffer(answer, len(answer))
    result_ptr[0] = ctypes.addressof(_answers[callback_id])
    result_len[0] = len(answer)
    return 0


print("Bridge_Initialize:", initialize())

builder = new("System.Text.StringBuilder", '["Hello"]')
call(builder, "Append", '[", bridge"]')
call(builder, "Append", '["!"]')
print("StringBuilder.ToString:", call(builder, "ToString"))

names = new("System.Collections.Generic.List`1[System.String]")
for name in ("Editor", "Markdown", "Bridge"):
    call(names, "Add", json.dumps([name]))
call(names, "Sort")
print("List<string> after Sort:", take_utf8(enumerate_, names))

print("Bridge_RegisterCallbackInvoker:", register_invoker(ctypes.cast(invoker, ctypes.c_void_p)))
handler = create_image_saving_handler(1)
image_args = new("GroupDocs.Markdown.CustomImageSavingArgs", '["chart.png", "Picture", "out"]')
call(handler, "Handle", json.dumps([{"$handle": image_args}]))
print("CustomImageSavingArgs.OutputImageFileName:", prop(image_args, "OutputImageFileName"))

with tempfile.NamedTemporaryFile("w", suffix=".lic", delete=False) as licence:
    licence.write("<License><Data><Products><Product>GroupDocs.Markdown</Product></Products></Data></License>")
print("Bridge_License_SetLicense:", set_license(licence.name.encode(), len(licence.name.encode())))
print("  error:", last_error())
os.remove(licence.name)

print("Bridge_CreateObject of an unknown type:", new("No.Such.Type"))
print("  error:", last_error())
