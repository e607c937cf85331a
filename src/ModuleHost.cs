/*
 * Moves a fixed list of weather modules through the states Off, Running, Failed and Unsupported,
 * using parallel state and error arrays indexed like the list. EnterWorld starts eligible modules,
 * Refresh follows config toggles, Tick and ApplyProfile drive running modules, and LeaveWorld
 * stops them all. An exception from one module marks it Failed and disables it while the others
 * keep running. After these calls the union of the running modules' ownership flags, plus any
 * override, is sent to Ownership while in a world.
 */
using System;
using System.Collections.Generic;

namespace WeatherOverhaul;

internal sealed class ModuleHost
{
    private readonly IReadOnlyList<IWeatherModule> _modules;
    private readonly Func<string, bool> _shaderSupported;
    private readonly ILog _log;
    /// <summary>
    /// Both arrays are sized once from the module count at construction.
    /// </summary>
    private readonly ModuleState[] _state;
    private readonly string[] _error;
    private HardwareTier _tier;
    /// <summary>
    /// When set, modules this filter rejects are kept Off.
    /// </summary>
    private Predicate<IWeatherModule> _only;
    private ModuleStatus[] _status;

    public bool InWorld { get; private set; }

    /// <summary>
    /// OR-ed into every publish, whichever modules are running.
    /// </summary>
    public OwnershipFlags OwnershipOverride;
    /// <summary>
    /// The next Tick of the module with this name throws once, which marks that module Failed.
    /// </summary>
    public string FailNext;

    public ModuleHost(IReadOnlyList<IWeatherModule> modules, Func<string, bool> shaderSupported, ILog log)
    {
        _modules = modules;
        _shaderSupported = shaderSupported;
        _log = log;
        _state = new ModuleState[modules.Count];
        _error = new string[modules.Count];
    }

    /// <summary>
    /// One array is reused between calls, so a result the caller keeps is overwritten by the next
    /// call.
    /// </summary>
    public ModuleStatus[] Status()
    {
        if (_status is null || _status.Length != _modules.Count)
        {
            _status = new ModuleStatus[_modules.Count];
        }

        for (var i = 0; i < _modules.Count; i++)
        {
            _status[i] = new ModuleStatus { Name = _modules[i].Name, State = _state[i], Error = _error[i] };
        }

        return _status;
    }

    /// <summary>
    /// Each world entry gives Failed modules a fresh chance. Off and Unsupported modules are tried
    /// again, so shader support is checked anew.
    /// </summary>
    public void EnterWorld(HardwareTier tier, Predicate<IWeatherModule> only = null)
    {
        InWorld = true;
        _tier = tier;
        _only = only;
        for (var i = 0; i < _modules.Count; i++)
        {
            if (_state[i] == ModuleState.Failed)
            {
                _state[i] = ModuleState.Off;
                _error[i] = null;
            }

            if (_state[i] is ModuleState.Off or ModuleState.Unsupported)
            {
                TryStart(i);
            }
        }

        Publish();
    }

    /// <summary>
    /// Running modules are disabled and Failed ones go back to Off, while Unsupported ones keep
    /// that state. Ownership drops to None.
    /// </summary>
    public void LeaveWorld()
    {
        for (var i = 0; i < _modules.Count; i++)
        {
            if (_state[i] == ModuleState.Running)
            {
                Stop(i);
            }

            if (_state[i] == ModuleState.Failed)
            {
                _state[i] = ModuleState.Off;
                _error[i] = null;
            }
        }

        InWorld = false;
        _only = null;
        Ownership.Set(OwnershipFlags.None);
    }

    /// <summary>
    /// Only Off modules start here, so a Failed or Unsupported module must have its config turned
    /// off and on again before it is retried.
    /// </summary>
    public void Refresh()
    {
        if (!InWorld)
        {
            return;
        }

        var changed = false;
        for (var i = 0; i < _modules.Count; i++)
        {
            var module = _modules[i];
            if (_only is not null && !_only(module))
            {
                continue;
            }

            if (!module.ConfigEnabled)
            {
                if (_state[i] == ModuleState.Running)
                {
                    Stop(i);
                    changed = true;
                }
                else if (_state[i] is ModuleState.Failed or ModuleState.Unsupported)
                {
                    _state[i] = ModuleState.Off;
                    _error[i] = null;
                    changed = true;
                }
            }
            else if (_state[i] == ModuleState.Off)
            {
                TryStart(i);
                changed = true;
            }
        }

        if (changed)
        {
            Publish();
        }
    }

    /// <summary>
    /// The new tier reaches running modules only; other modules pick up the stored tier when they
    /// start. A module that throws here is marked Failed.
    /// </summary>
    public void ApplyProfile(HardwareTier tier)
    {
        _tier = tier;
        for (var i = 0; i < _modules.Count; i++)
        {
            if (_state[i] != ModuleState.Running)
            {
                continue;
            }

            try
            {
                _modules[i].ApplyProfile(tier);
            }
            catch (Exception ex)
            {
                Fail(i, ex);
            }
        }

        Publish();
    }

    public void Tick(in WeatherState state)
    {
        for (var i = 0; i < _modules.Count; i++)
        {
            if (_state[i] != ModuleState.Running)
            {
                continue;
            }

            var module = _modules[i];
            try
            {
                if (FailNext is not null && FailNext == module.Name)
                {
                    FailNext = null;
                    throw new InvalidOperationException("failure injected by diagnostics");
                }

                module.Tick(state);
            }
            catch (Exception ex)
            {
                Fail(i, ex);
            }
        }

        // Runs every tick, but Ownership.Set returns early when the flags are unchanged.
        Publish();
    }

    /// <summary>
    /// Checks run in order: config and filter, then every required shader, then Enable followed by
    /// ApplyProfile.
    /// </summary>
    private void TryStart(int i)
    {
        var module = _modules[i];
        if (!module.ConfigEnabled || _only is not null && !_only(module))
        {
            _state[i] = ModuleState.Off;
            return;
        }

        foreach (var shader in module.ShadersRequired)
        {
            if (!_shaderSupported(shader))
            {
                // Warns only on the first move into Unsupported, so repeated retries stay quiet.
                if (_state[i] != ModuleState.Unsupported)
                {
                    _log.Warn("[core] " + module.Name + " needs shader " + shader + ", which is missing or unsupported on this machine; the module stays off.");
                }

                _state[i] = ModuleState.Unsupported;
                return;
            }
        }

        try
        {
            module.Enable();
            module.ApplyProfile(_tier);
            _state[i] = ModuleState.Running;
            _error[i] = null;
            _log.Info($"[core] {module.Name} on ({_tier})");
        }
        catch (Exception ex)
        {
            Fail(i, ex);
        }
    }

    /// <summary>
    /// An exception from Disable is only logged, and the module is still marked Off.
    /// </summary>
    private void Stop(int i)
    {
        var module = _modules[i];
        try
        {
            module.Disable();
        }
        catch (Exception ex)
        {
            _log.Error("[core] " + module.Name + " failed while shutting down: " + ex.GetType().Name + ": " + ex.Message);
        }

        _state[i] = ModuleState.Off;
    }

    /// <summary>
    /// The module is marked Failed before Disable runs, so a second exception from Disable is only
    /// logged and cannot change the outcome.
    /// </summary>
    private void Fail(int i, Exception e)
    {
        var module = _modules[i];
        _error[i] = e.GetType().Name + ": " + e.Message;
        _state[i] = ModuleState.Failed;
        _log.Error("[core] " + module.Name + " failed and is off until it is turned off and on again or a new world is entered: " + _error[i]);
        try
        {
            module.Disable();
        }
        catch (Exception ex)
        {
            _log.Warn("[core] " + module.Name + " also failed while shutting down: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void Publish()
    {
        var flags = OwnershipOverride;
        for (var i = 0; i < _modules.Count; i++)
        {
            if (_state[i] == ModuleState.Running)
            {
                flags |= _modules[i].Owns;
            }
        }

        // Outside a world None is published, ignoring the override.
        Ownership.Set(InWorld ? flags : OwnershipFlags.None);
    }
}
