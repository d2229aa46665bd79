/*
 * Checks that LowCodeQueryManager.ValidateOptionalBlockSyntax accepts flat {{if}}…{{endif}} blocks
 * and a {{PAGER}} marker. It also checks that nested, unclosed, stray, unknown and malformed
 * markers are refused with an ELROLINException whose message names the problem or its position.
 */
using ELROLIN.Common.Web.Services.Implement;
using ELROLIN.Core.Exceptions;
using Xunit;

namespace ELROLIN.Common.Web.Tests
{
    public class OptionalBlockSyntaxTests
    {
        [Fact]
        public void ValidBlocks_Pass()
        {
            LowCodeQueryManager.ValidateOptionalBlockSyntax("query_where", "a=1 {{if @x}} AND b=@x {{endif}} {{if @x && @y}} AND c=@y {{endif}} {{PAGER}}");
        }

        [Theory]
        [InlineData("{{if @x}} {{if @y}} b=@y {{endif}} {{endif}}", "暂不支持嵌套")]
        [InlineData("a=1\n{{if @x}} AND b=@x", "行2列1")]
        [InlineData("a=1 {{endif}}", "多余的 {{endif}}")]
        [InlineData("a=1 {{foo}}", "无法识别的标记")]
        [InlineData("{{if x}} b=1 {{endif}}", "语法不合法")]
        public void BadBlocks_AreRefusedWithTheirPosition(string text, string expected)
        {
            var ex = Assert.Throws<ELROLINException>(() => LowCodeQueryManager.ValidateOptionalBlockSyntax("query_where", text));
            Assert.Contains(expected, ex.Message);
        }
    }
}
