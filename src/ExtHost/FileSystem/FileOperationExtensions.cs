namespace PriteDor.Extension.ExtHost.FileSystem
{
    public static class FileOperationExtensions
    {
        // 遍历所有定义的值比较繁琐，扩展一个 GetValue 方法，
        // 用于获取 FileOperation 的整数值
        public static int GetValue(this FileOperation operation)
        {
            // The wire protocol carries the numeric enum value, so reordering FileOperation
            // members changes what is sent.
            return (int)operation;
        }
    }
}
