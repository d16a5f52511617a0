/*
 * Keeps a server configuration in a JSON file under ProgramData on Windows or the home folder
 * elsewhere, and holds the loaded object in memory. Construction calls TryLoad, which creates a
 * default file if none exists and then reads it back. TryUpdate writes the old configuration to a
 * backup file and the new one to the main file. Both then go through TryApply, which lets
 * subclasses adjust the object and raises CurrentConfigurationChanged. One lock object guards all
 * of this, and the property setter re-enters it, so events fire while the lock is held.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using TelreRex.Analytics.Core.Configuration;

namespace TelreRex.Analytics.Config
{

    public class AppConfiguration : IConfigurationManager, IConfigurationProvider
    {
        /// <summary>
        /// Monitor locks are reentrant, so the nested locking between the public methods and the
        /// CurrentConfiguration property does not deadlock on one thread.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly IConfigurationFile< ServerConfig > _file =
            new JsonServerConfig();
        private ServerConfig _currentConfiguration;

        protected virtual string ConfigFileName { get; }
        protected virtual string BackupConfigFileName { get; }
        public event EventHandler CurrentConfigurationChanged;
        public event EventHandler ServerInformationChanged;

        /// <summary>
        /// Sets no file names and loads nothing, so a subclass using it gets null paths unless it
        /// overrides the name properties.
        /// </summary>
        protected AppConfiguration( object a ) {}

        public AppConfiguration()
        {
            string dir = Path.Combine( Environment.GetEnvironmentVariable(
                RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) ? "ProgramData" : "HOME" ),
                "Torlarex", "Analytics" );

            ConfigFileName = Path.Combine( dir, "server_config.json" );

            BackupConfigFileName = Path.Combine( dir, "server_config_backup.json" );

            TryLoad();
        }

        public ServerConfig CurrentConfiguration
        {
            get
            {
                lock (_syncRoot)
                {
                    return _currentConfiguration;
                }
            }
            private set
            {
                lock (_syncRoot)
                {
                    _currentConfiguration = value;
                    // Handlers run inside the lock, so a handler that waits on another thread
                    // needing this lock would deadlock.
                    CurrentConfigurationChanged?.Invoke( this, EventArgs.Empty );
                }
            }
        }
        public ServerInformation ServerInformation { get; private set; } = new ServerInformation();

        //Implicit locks
        public bool TryLoad()
        {
            lock (_syncRoot)
            {
                try
                {
                    EnsureDirectory();
                    if (!File.Exists( ConfigFileName ))
                    {
                        // The default is written and then read back, so the in-memory object comes
                        // through the same deserialization as a stored file.
                        ServerConfig def = CreateDefaultConfigurationFile();
                        _file.WriteConfiguration( ConfigFileName, def );
                    }
                    ServerConfig currentConfig = _file.ReadConfiguration( ConfigFileName );
                    return TryApply( currentConfig );
                }
                catch (Exception e)
                {
                    Console.WriteLine( e.Message );
                    // On failure CurrentConfiguration keeps its previous value, which is null when
                    // the constructor's load fails.
                    return false;
                }
            }
        }

        protected virtual bool TryApply( ServerConfig currentConfig )
        {
            FixConfigOnLoad( currentConfig );
            CurrentConfiguration = currentConfig;
            return true;
        }

        protected virtual void FixConfigOnLoad( ServerConfig config ) { }

        //Implicit locks
        public virtual bool TryUpdate( ServerConfig newConfiguration )
        {
            lock (_syncRoot)
            {
                // Thrown outside the try, so it reaches the caller instead of becoming false; one
                // shared object would make the backup equal the new file.
                if (ReferenceEquals( CurrentConfiguration, newConfiguration ))
                    throw new InvalidOperationException( "Use different object to update configuration!" );

                try
                {
                    EnsureDirectory();
                    WriteConfigToFile( newConfiguration, _file );

                    return TryApply( newConfiguration );
                }
                catch ( Exception e )
                {
                    Console.WriteLine( e.Message );
                    return false;
                }

            }
        }

        //Sync method. Do not create deadlock in overrides and do not lock!
        protected virtual void WriteConfigToFile(
            ServerConfig newConfiguration,
            IConfigurationFile< ServerConfig > configurationFile
        )
        {
            // The backup is written first so that the previous configuration survives on disk if
            // the main write fails.
            configurationFile.WriteConfiguration( BackupConfigFileName, CurrentConfiguration );
            configurationFile.WriteConfiguration( ConfigFileName, newConfiguration );
        }

        public void UpdateServerInformation( ServerInformation info )
        {
            lock (_syncRoot)
            {
                // The event fires only when the value differs by Equals; a null info throws
                // NullReferenceException here.
                if (info.Equals( ServerInformation ))
                    return;

                ServerInformation = info;
                ServerInformationChanged?.Invoke( this, EventArgs.Empty );
            }
        }

        public ServerConfig GetCurrentConfigClone()
        {
            // Explicit locks
            lock (_syncRoot)
            {
                // deletes virtual test source when serializes, copy virtual test source back
                var channels = CurrentConfiguration.Channels;

                ServerConfig clone = _file.CloneConfiguration( CurrentConfiguration );

                foreach (var pair in channels)
                {
                    // Each channel key of the current configuration is looked up in the clone, so
                    // the clone must keep every key.
                    clone.Channels[pair.Key].Source.VirtualTest = pair.Value.Source.VirtualTest;
                }

                return clone;
            }
        }

        private void EnsureDirectory()
        {
            string dir = Path.GetDirectoryName( ConfigFileName );
            if (!Directory.Exists( dir ))
                Directory.CreateDirectory( dir );
        }
        protected virtual ServerConfig CreateDefaultConfigurationFile()
        {
            return new ServerConfig();
        }
    }
}
