/*
 * Builds a reusable DXF block definition named SET_BACK_CIRCLE. The block holds a horizontal and a
 * vertical line crossing at the block origin, a circle centred there, and one attribute definition
 * placed to the circle's right. Every size is scaled from the height argument.
 */
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;
using App.Resources;

namespace DxfExport
{
    /// <summary>
    /// 退距点十字标识块（SET_BACK_CIRCLE）：十字线 + 圆 + 一个属性定义。
    /// 本类只生成块定义，具体块引用（含属性值与插入位置）由调用方创建。
    /// </summary>
    public static class CrosshairBlockFactory
    {
        /// <summary>
        /// 构建块定义：绕 (0,0,0) 的十字交叉线与圆，属性文字位于圆右侧。
        /// </summary>
        public static Block BuildCrosshairBlock(Layer crossHairLayer, Layer anchorLayer, double height)
        {
            var blk = new Block("SET_BACK_CIRCLE");
            // The circle radius is half the height, so height 10 gives radius 5, arms reaching 7
            // from the centre, and attribute text starting at x = 8.
            double size = height * 0.5;
            // 十字臂长 = 圆半径 × 1.4
            double arm = size * 1.4;

            var lineH = new Line(new Vector2(-arm, 0), new Vector2(arm, 0)) { Layer = crossHairLayer };
            var lineV = new Line(new Vector2(0, -arm), new Vector2(0, arm)) { Layer = crossHairLayer };
            blk.Entities.Add(lineH);
            blk.Entities.Add(lineV);

            var circle = new Circle(Vector2.Zero, size) { Layer = crossHairLayer };
            blk.Entities.Add(circle);

            double offset = size + height * 0.3;

            // The attribute text is as tall as the given height and is left-middle aligned, so it
            // begins just past the circle edge plus a gap of 0.3 height. Its default value is
            // empty.
            var attribute = new AttributeDefinition(StringTable.CachedString495(), height, TextStyle.Default)
            {
                Prompt = "PROMPT", Value = "",
                Position = new Vector3(offset, 0, 0),
                Layer = anchorLayer,
                Alignment = TextAlignment.MiddleLeft
            };
            blk.AttributeDefinitions.Add(attribute);

            return blk;
        }
    }
}
