using System;

namespace Veldabex.Export
{
  // A file handler whose stream can be uploaded as a temporary file
  public interface IUploadableFileHandler : IFileHandler
  {
  }
}
