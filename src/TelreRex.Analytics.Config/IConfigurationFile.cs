/*
 * Declares how a configuration of type TConfig is written under a file name, read back, and
 * copied.
 */
namespace TelreRex.Analytics.Config {
  using System;

  public interface IConfigurationFile<TConfig> {
    void WriteConfiguration(String fileName, TConfig configuration);

    TConfig ReadConfiguration(String fileName);

    TConfig CloneConfiguration(TConfig configuration);
  }
}
