using System.Runtime.InteropServices;

namespace StorageHealthMonitor
{
    // The rest of the folder picker (see Ui.cs): the shell's file open dialog as a COM class, cast
    // to IFileDialog there.
    public static partial class FolderPicker
    {
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
        class FileOpenDialogCoClass { }
    }
}
