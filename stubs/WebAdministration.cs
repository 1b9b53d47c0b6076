// Stand-in for IIS administration (Microsoft.Web.Administration), which cannot run here.
// An application pool is the file "<name>.apppool" in the current folder; it holds the pool's state word.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class ApplicationPool
    {
        private readonly string _file;

        internal ApplicationPool(string file)
        {
            _file = file;
        }

        public string Name => Path.GetFileNameWithoutExtension(_file);

        public ObjectState State => Enum.Parse<ObjectState>(File.ReadAllText(_file).Trim());

        public ObjectState Start()
        {
            File.WriteAllText(_file, nameof(ObjectState.Started));
            return State;
        }

        public ObjectState Stop()
        {
            File.WriteAllText(_file, nameof(ObjectState.Stopped));
            return State;
        }
    }

    public class ServerManager
    {
        public IEnumerable<ApplicationPool> ApplicationPools =>
            Directory.GetFiles(".", "*.apppool").Select(file => new ApplicationPool(file)).ToList();
    }
}
