using System.Runtime.CompilerServices;

// 设计用于存储字符串数组的类。
internal sealed class StringTable {
    // 字符串数组变量
    internal static string[] Values;
}
