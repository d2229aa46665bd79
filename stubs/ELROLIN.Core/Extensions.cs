// Stand-in for ELROLIN.Core.Extensions (company framework, served by no registry):
// enum and list helpers.
using System.ComponentModel;
using System.Reflection;

namespace ELROLIN.Core.Extensions
{
    public static class EnumExtensions
    {
        public static int ToInt(this Enum value) => Convert.ToInt32(value);

        public static int? ToInt<T>(this T? value) where T : struct, Enum => value.HasValue ? Convert.ToInt32(value.Value) : null;

        /// <summary>
        /// 取枚举的 Description，未标注时取名称
        /// </summary>
        public static string ToDescription(this Enum value)
        {
            var name = value.ToString();
            return value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }

    public static class ListExtensions
    {
        /// <summary>
        /// 按 size 分段遍历：action(段序号, 段起始下标, 段内元素)
        /// </summary>
        public static void ForEachSplitRange<T>(this List<T> source, int size, Action<int, int, List<T>> action)
        {
            for (int index = 0, start = 0; start < source.Count; index++, start += size)
            {
                action(index, start, source.GetRange(start, Math.Min(size, source.Count - start)));
            }
        }
    }
}
