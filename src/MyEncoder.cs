using System.Text;

namespace SysVulnCheck
{
    /// <summary>
    /// Entry-name encoding for ZipFile.CreateFromDirectory: UTF-8 that writes '/' for '\', so the
    /// ZIP's entries carry forward-slash paths.
    /// </summary>
    class MyEncoder : UTF8Encoding
    {
        public override byte[] GetBytes(string s)
        {
            return base.GetBytes(s.Replace("\\", "/"));
        }
    }
}
