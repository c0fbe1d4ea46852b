/*
 * Loads a Photo's thumbnail into a WPF Image on a background task whenever the control loads or
 * its data changes. A static semaphore allows at most two loads across all instances.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
namespace RenriZo
{
    public sealed class ThumbnailView : Image
    {
        private int version;
        private static readonly SemaphoreSlim slots = new SemaphoreSlim(2);
        public ThumbnailView()
        {
            Loaded += (s,e)=> RefreshThumbnail();
            DataContextChanged += (s,e)=> RefreshThumbnail();
            Unloaded += (s,e)=> { version++; Source = null; };
        }
        /// <summary>
        /// Each call takes a new version number; a result is dropped if a newer refresh or an
        /// unload has changed the version by then.
        /// </summary>
        private async void RefreshThumbnail(){ int v=++version; Source=null; var p=DataContext as Photo; if(!IsLoaded||p==null)return; await slots.WaitAsync(); try { if(version!=v)return; BitmapSource bmp=await Task.Run(()=>p.Thumbnail); if(version==v)Source=bmp; } finally { slots.Release(); } }
    }
}
