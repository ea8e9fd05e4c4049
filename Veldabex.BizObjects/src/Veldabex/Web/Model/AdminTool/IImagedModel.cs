using System;

namespace Veldabex.Web.Model.AdminTool
{
    /// <summary>
    /// An administration model that can show an image from the file store.
    /// </summary>
    public interface IImagedModel
    {
        Guid? ImageFileId { get; set; }
    }
}
