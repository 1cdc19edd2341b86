using System.Drawing.Imaging;
using UTImgProc;
using System.Xml.Serialization;
using UTTBNEC;
using UTCollection;

namespace UTAutoAlignmark
{
    /// <summary>
    /// 角点搜索方式
    /// </summary>
    public enum ConerRoIMode
    {
        /// <summary>
        /// 方式一：快速harrir角点搜索，区域较大，一般算法设置
        /// </summary> 
        HarrirConer = 0,

        /// <summary>
        /// 方式二：基于曲率计算角点，用于CCM角点细调
        /// </summary>
        Curvature = 1,
    }
}
