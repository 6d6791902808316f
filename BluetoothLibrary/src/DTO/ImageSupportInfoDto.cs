/*
 * Plain record of image width, height, type and option bytes, and a size.
 */
namespace BluetoothLibrary.DTO
{
    public class ImageSupportInfoDto
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public byte PicType { get; set; }
        public byte PicOption { get; set; }
        public int Size { get; set; }
    }
}
