/*
 * Text-file tab input carrying a URI; both constructors set kind to Text, so the subtype is fixed
 * when the object is created.
 */
using Microsoft.VisualStudio.Text;

namespace PriteDor.Extension.ExtHost.EditorTabs
{
    // 用于传递到主进程的数据
    // 对应 ITextInputDto
    public class TextInputDto: BaseInputDto
    {
        public string uri { get; set; }

        public TextInputDto(string uri)
        {
            kind = TabInputKind.Text;
            this.uri = uri;
        }

        public TextInputDto()
        {
            this.kind = TabInputKind.Text;
        }
    }
}
