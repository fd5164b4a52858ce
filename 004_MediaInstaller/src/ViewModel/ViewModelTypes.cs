using System.Collections.Generic;

namespace MediaInstaller.ViewModel
{
    /// <summary>What the main page's dialog is showing.</summary>
    public enum DialogStatus
    {
        None,
        LowBattery
    }

    /// <summary>An image by its source (a file URI or a pack URI), as a screenshot of an item.</summary>
    public class ImageSource<T>
    {
        public ImageSource(T source)
        {
            Source = source;
        }

        public T Source { get; }
    }

    /// <summary>The requests sent and not yet answered; a reply removes its request by id.</summary>
    public class IPCMessageQueue<T> : List<T>
    {
        public void Enqueue(T item)
        {
            Add(item);
        }
    }
}

namespace MediaInstaller.Model
{
    /// <summary>Which list entry of a driver a model is: the one to install or the one to download.</summary>
    public enum WorkingType
    {
        Install,
        Download
    }
}
