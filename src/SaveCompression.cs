/*
 * Transpiles the save writer so that the new ZipOutputStream gets SetLevel(3) right after it is
 * constructed, before the original code uses it. Install throws if the writer method is missing.
 * The transpiler throws unless there is exactly one such constructor call and SetLevel(int)
 * exists, so the patch is never applied to a guessed site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Shapez2Performance;

// 写存档的条目内容保持原版；只把 ZIP 输出流的压缩级别设为较快的无损 Deflate 级别。
internal static class SaveCompression
{
    internal const string DisableArgument = "--jallelio-perf-original-save-compression";
    private const int FastDeflateLevel = 3;

    internal static void Install(Harmony harmony)
    {
        var writer = AccessTools.DeclaredMethod(typeof(SaveFileAccessor), "WriteToStream")
            ?? throw new MissingMethodException("SaveFileAccessor", "WriteToStream");
        harmony.Patch(writer, transpiler: new HarmonyMethod(typeof(SaveCompression), nameof(UseFastDeflate)));
    }

    private static IEnumerable<CodeInstruction> UseFastDeflate(IEnumerable<CodeInstruction> instructions)
    {
        // 在 ZipOutputStream 构造之后用 Dup 复制实例引用，再对它调用 SetLevel。
        var code = instructions.ToList();
        var sites = code.Select((op, i) => (op, i)).Where(site =>
            site.op.opcode == OpCodes.Newobj && site.op.operand is ConstructorInfo { DeclaringType.FullName: "ICSharpCode.SharpZipLib.Zip.ZipOutputStream" }).ToArray();
        if (sites.Length != 1 || sites[0].op.operand is not ConstructorInfo constructor) throw new InvalidOperationException("找不到存档 ZIP 输出流的唯一构造位置。");
        var setLevel = AccessTools.DeclaredMethod(constructor.DeclaringType, "SetLevel", new[] { typeof(int) })
            ?? throw new MissingMethodException(constructor.DeclaringType?.FullName, "SetLevel(int)");
        // Dup keeps the new stream on the stack for the original next instruction. SetLevel
        // consumes the duplicate and its int argument, which leaves the stack as it was.
        code.InsertRange(sites[0].i + 1, new[]
        {
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Ldc_I4, FastDeflateLevel),
            new CodeInstruction(OpCodes.Callvirt, setLevel),
        });
        return code;
    }
}
