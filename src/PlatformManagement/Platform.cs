namespace PlatformManagement.Core
{
    /// <summary>
    /// An installed platform: the folder that holds its platform.xml, and what that file names.
    /// </summary>
    public class Platform
    {
        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _version;
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        private string _revision;
        public string Revision
        {
            get { return _revision; }
            set { _revision = value; }
        }

        private string _directoryPath;
        public string DirectoryPath
        {
            get { return _directoryPath; }
            set { _directoryPath = value; }
        }
    }
}
