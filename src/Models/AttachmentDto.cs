/*
 * One contract attachment as listed in the contracts editor: its name, content type, size in bytes
 * and upload time, without the file bytes.
 */
namespace IxreNor.Models
{
    public class AttachmentDto
    {
        public int Id { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public long Size { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
