/*
 * Holds an override source IP and raises OnOverrideSrcUpdated only when a newly assigned value
 * differs by ordinal string comparison from the previous one, so assigning the same value again,
 * or null over null, raises no event.
 */
using System;

namespace Shared.Client.Logic.Provider
{
    public class OverrideSrcIpProvider
    {
        public event Action OnOverrideSrcUpdated;

        private string _overrideSrcIp;

        public string OverrideSrcIp
        {
            get => _overrideSrcIp;
            set
            {
                var lastOverrideSrcIp = _overrideSrcIp;
                _overrideSrcIp = value;
                if (_overrideSrcIp != lastOverrideSrcIp)
                    OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
