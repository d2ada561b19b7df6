/*
 * Decodes encoded image bytes into a XAML BitmapImage by copying them into an in-memory stream
 * that the image then reads from.
 */
namespace VitalsBridgeConnector.model
{
    using System.Threading.Tasks;
    using Windows.Storage.Streams;
    using Windows.UI.Xaml.Media.Imaging;

    internal static class ByteImageConverter
    {
        public static async Task<BitmapImage> GetBitMapImage(byte[] imageData)
        {
            using (var ms = new InMemoryRandomAccessStream())
            {
                using (var writer = new DataWriter(ms.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(imageData);
                    // StoreAsync commits the written bytes to the stream before the image reads
                    // it.
                    await writer.StoreAsync();
                }

                var image = new BitmapImage();
                // The stream must stay open until this completes, so the read happens inside the
                // using block.
                await image.SetSourceAsync(ms);

                return image;
            }
        }
    }
}
