using System.Runtime.InteropServices;

// The Compact Framework marshals every string, StringBuilder and char[] as Unicode; net48's default
// is Ansi. This keeps the platform's rule for all DllImports of the module.
[module: DefaultCharSet(CharSet.Unicode)]
