// Stand-in for the engine's font engine (UnityEngine.TextCore.LowLevel), which can't be had here:
// a font object's face always loads; a face from a file loads only when the file is there.
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine.TextCore.LowLevel
{
    public enum FontEngineError
    {
        Success,
        Invalid_File_Path
    }

    public static class FontEngine
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FontEngineError LoadFontFace(Font font, int pointSize) =>
            font ? FontEngineError.Success : FontEngineError.Invalid_File_Path;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FontEngineError LoadFontFace(string filePath, int pointSize) =>
            File.Exists(filePath) ? FontEngineError.Success : FontEngineError.Invalid_File_Path;
    }
}
