// Stand-in for the Garsato importer SDK, written for this add-in: SaveDataAsSP claims the output
// file before the import runs and removes it again if nothing was ever written to it.
using System.IO;

namespace MELRONO
{
    public abstract class SaveData
    {
        public abstract void CreateFile();
        public abstract void CloseFile();
    }

    public class SaveDataAsSP : SaveData
    {
        private readonly string m_fileName;
        private FileStream m_stream;
        private bool m_created;

        public SaveDataAsSP(string fileName)
        {
            m_fileName = fileName;
        }

        // Throws (IOException, UnauthorizedAccessException, ...) when the path cannot be written.
        // An existing file is kept as it is until WriteSPFile replaces it.
        public override void CreateFile()
        {
            if (m_stream != null)
                return;
            bool existed = File.Exists(m_fileName);
            m_stream = new FileStream(m_fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            m_created = !existed;
        }

        public override void CloseFile()
        {
            if (m_stream == null)
                return;
            m_stream.Dispose();
            m_stream = null;
            FileInfo info = new FileInfo(m_fileName);
            if (m_created && info.Exists && info.Length == 0)
                info.Delete();
            m_created = false;
        }
    }
}
