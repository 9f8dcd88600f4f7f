/*
 * Callback signatures for suspend or resume, state cleanup, sending stored settings, shutdown and
 * readiness.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void SuspendOrResumeDelegate();

public delegate void CleanUpStateDelegate();

public delegate void SendStoredSettingsDelegate(string secureStorageBlob);

public delegate void ShutdownDelegate();

public delegate void ReadyDelegate();
