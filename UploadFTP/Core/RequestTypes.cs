/*
 * Delegates for request and transfer callbacks, plus the kinds of operation a server request can
 * perform.
 */
namespace UploadFTP.Core {
    public delegate void OnRequestComplete(object obj);
    public delegate int TransferCallBack(TransferData tData);

    public enum RequestType {
        Download, Upload, DeleteFile, RenameFile, MakeDirectory,
        DeleteEmptyDirectory, RenameDirectory, GetDirectoryList,
        SetFileProperties, GetFileProperties
    }
}
