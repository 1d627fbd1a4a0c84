namespace Garrovio
{
    /// <summary>
    /// 进程级设置，启动时由命令行填写。
    /// </summary>
    public sealed class Vars
    {
        public static readonly Vars Instance = new Vars();

        // SPICE URI，例如 spice://host:5900
        public string spiceUrl = string.Empty;
        // virt-viewer .vv 文件路径或内容，非空时优先于 spiceUrl
        public string spiceVvv = string.Empty;
    }
}
