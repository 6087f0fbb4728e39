using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mechanical;
using Mechanical.Conditions;

namespace Zennorio.SerialPort.Zennorio3D
{
    /// <summary>
    /// Holds a remapping of the channels.
    /// </summary>
    public class ChannelMixer
    {
        /// <summary>
        /// Channel IDs are 1-based, so 0 is free to mean "disabled".
        /// </summary>
        const int DisabledChannelId = 0;
        const int MaxSensorCount = 32;

        /// <summary>
        /// Index i holds the virtual channel for physical channel i+1.
        /// </summary>
        private readonly int[] mappings;
        private readonly object syncLock = new object();

        private static int FromChannelIdToArrayIndex(int channelId)
        {
            return channelId - 1;
        }

        private static int FromArrayIndexToChannelId(int arrayIndex)
        {
            return arrayIndex + 1;
        }

        private static int GetMapping(int[] mappings, int fromChannelId)
        {
            return mappings[FromChannelIdToArrayIndex(fromChannelId)];
        }

        private static int SetMapping(int[] mappings, int fromChannelId, int toChannelId)
        {
            return mappings[FromChannelIdToArrayIndex(fromChannelId)] = toChannelId;
        }

        /// <summary>
        /// Ambiguous means two physical channels map to the same virtual channel; any number of
        /// disabled channels is allowed.
        /// </summary>
        private static bool IsAmbiguous(int[] mappings)
        {
            var foundIds = new HashSet<int>();
            for (int fromChannelId = 1; fromChannelId <= MaxSensorCount; fromChannelId++)
            {
                var toChannelId = GetMapping(mappings, fromChannelId);
                if (toChannelId == DisabledChannelId)
                    continue;
                if (!foundIds.Add(toChannelId))
                    return true;
            }
            return false;
        }

        public ChannelMixer()
        {
            mappings = new int[MaxSensorCount];
            this.Reset();
        }

        /// <summary>
        /// Returns all mappings using 1-based indices for the physical and virtual sensors.
        /// </summary>
        /// <returns>
        /// Returns a copy of the internal one-based array.
        /// Its length is the max possible physical sensors, for which
        /// their values represent the virtual sensor index they are mapped to.
        /// If the value is <c><seealso cref="DisabledChannelId"/></c>, then it is disabled.
        /// </returns>
        public int[] GetAllMappings()
        {
            var mappingsCopy = new int[MaxSensorCount];
            lock (this.syncLock)
            {
                Array.Copy(this.mappings, mappingsCopy, MaxSensorCount);
            }
            return mappingsCopy;
        }

        /// <summary>
        /// Sets all mappings using 1-based indices for the physical and virtual sensors.
        /// </summary>
        /// <param name="newMappings">
        /// This one-based array of mappings cannot be null,
        /// and it must have a length of the max possible physical sensors, for which
        /// their values represent the virtual sensor index they are mapped to.
        /// If the value is <c><seealso cref="DisabledChannelId"/></c>, then it is disabled.
        /// </param>
        public void SetAllMappings(int[] newMappings)
        {
            // A null array fails here too, since its length counts as 0.
            if ((newMappings?.Length ?? 0) != MaxSensorCount)
                throw new ArgumentException("Invalid array length!");
            foreach (var virtualChannelId in newMappings)
            {
                if ((virtualChannelId < 0) || (virtualChannelId > MaxSensorCount))
                    throw new ArgumentOutOfRangeException($"Invalid {nameof(virtualChannelId)} value: {virtualChannelId}!");
            }
            if (ChannelMixer.IsAmbiguous(newMappings))
                throw new ArgumentException("Specified mapping is ambiguous!");

            lock (this.syncLock)
            {
                Array.Copy(newMappings, this.mappings, MaxSensorCount);
            }
        }

        /// <summary>
        /// Sets the virtual sensor index using 1-based indices for the physical and virtual sensors.
        /// </summary>
        /// <param name="physicalChannelId">The physical channel to map.</param>
        /// <param name="virtualChannelId">The virtual channel it is mapped to, or <c><seealso cref="DisabledChannelId"/></c> to disable it.</param>
        public void SetMapping(int physicalChannelId, int virtualChannelId)
        {
            if ((physicalChannelId < 1) || (physicalChannelId > MaxSensorCount))
                throw new ArgumentOutOfRangeException($"Invalid {nameof(physicalChannelId)} value: {physicalChannelId}!");

            if ((virtualChannelId < 0) || (virtualChannelId > MaxSensorCount))
                throw new ArgumentOutOfRangeException($"Invalid {nameof(virtualChannelId)} value: {virtualChannelId}!");

            lock (this.syncLock)
            {
                // Taking a virtual channel evicts its other holders: each goes back to itself, or
                // is disabled if that would clash. E.g. 1→1, 2→2, then SetMapping(2,1) sends 1 to
                // 1, which clashes with 2, so 1 is disabled.
                ChannelMixer.SetMapping(this.mappings, physicalChannelId, virtualChannelId);
                if (virtualChannelId != DisabledChannelId)
                {
                    // ChannelsMappedTo is lazy and sees the changes made inside this loop, which
                    // is why each eviction is checked right away.
                    foreach (var otherPhysicalChannelId in ChannelsMappedTo(virtualChannelId))
                    {
                        if (physicalChannelId == otherPhysicalChannelId)
                            continue;
                        ChannelMixer.SetMapping(this.mappings, otherPhysicalChannelId, otherPhysicalChannelId);
                        if (ChannelMixer.IsAmbiguous(this.mappings))
                            ChannelMixer.SetMapping(this.mappings, otherPhysicalChannelId, DisabledChannelId);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the virtual sensor index using 1-based indices for the physical and virtual sensors.
        /// </summary>
        /// <param name="physicalChannelId"></param>
        /// <returns>
        /// Returns the virtual sensor index for the corresponding physical channel.
        /// If the value is <c><seealso cref="DisabledChannelId"/></c>, then it is disabled.
        /// </returns>
        public int GetMapping(int physicalChannelId)
        {
            if ((physicalChannelId < 1) || (physicalChannelId > MaxSensorCount))
                throw new ArgumentOutOfRangeException($"Invalid {nameof(physicalChannelId)} value: {physicalChannelId}!");

            lock (this.syncLock)
            {
                return ChannelMixer.GetMapping(this.mappings, physicalChannelId);
            }
        }

        public void SetDisabled(int physicalChannelId)
        {
            SetMapping(physicalChannelId, DisabledChannelId);
        }

        public bool IsDisabled(int physicalChannelId)
        {
            return GetMapping(physicalChannelId) == DisabledChannelId;
        }

        public bool IsRedirected(int physicalChannelId)
        {
            return GetMapping(physicalChannelId) != physicalChannelId;
        }

        public bool IsIdentity
        {
            get
            {
                lock (this.syncLock)
                {
                    for (int physicalId = 1; physicalId <= MaxSensorCount; physicalId++)
                    {
                        // Calls the public GetMapping, which locks again; this works because
                        // Monitor locks are reentrant.
                        if (this.GetMapping(physicalId) != physicalId)
                            return false;
                    }
                    return true;
                }
            }
        }

        public void Reset()
        {
            // Held across the whole loop so no reader sees a half-reset table.
            lock(syncLock)
            {
                for (int physicalId = 1; physicalId <= MaxSensorCount; physicalId++)
                {
                    SetMapping(physicalId, physicalId);
                }
            }
        }

        /// <summary>
        /// Returns the highest box ID expected, based on the highest physical channel
        /// that is mapped to a channel within the sensor count.
        /// </summary>
        /// <param name="sensorCount">The total number of sensors</param>
        /// <returns>Returns the 0-based box ID, or <c>null</c> if no channel qualifies.</returns>
        public int? GetMaxBoxIdExpected(int sensorCount)
        {
            int? maxPhysicalChannelId = null;
            for (int physicalChannelId = 1; physicalChannelId <= MaxSensorCount; physicalChannelId++)
            {
                var virtualChannelId = this.GetMapping(physicalChannelId);
                // Disabled channels (0) also pass this test, so they count as expected.
                if (virtualChannelId <= sensorCount)
                {
                    if ((maxPhysicalChannelId ?? int.MinValue) < physicalChannelId)
                        maxPhysicalChannelId = physicalChannelId;
                }
            }

            if (!maxPhysicalChannelId.HasValue)
                return null;

            var channelId = maxPhysicalChannelId.Value;
            // Two channels share a box: channels 1,2 give box 0 and 3,4 give box 1, e.g. channel 7
            // gives 3 and channel 8 gives 3.
            return channelId % 2 == 0 ? channelId / 2 - 1 : channelId / 2;
        }

        /// <summary>
        /// Translates a time row containing physical (1-based ID) sensor channel
        /// measurements into a list containing the measurements of the virtual
        /// sensor channels they are mapped to.
        /// </summary>
        /// <param name="timeRow">Sensor measurements indexed by physical channel</param>
        /// <param name="sensorCount">The total number of sensors</param>
        /// <returns>List of timestamps indexed by virtual channel, remapped according to the current mappings</returns>
        public IList<TimeSpan?> ApplyMappings(IList<TimeSpan?> timeRow, int sensorCount)
        {
            if (timeRow == null)
                return null;
            lock (this.syncLock)
            {
                if (this.IsIdentity)
                {
                    // With identity mapping the same list is returned uncopied and unpadded.
                    return timeRow;
                }
                else
                {
                    // Only the capacity uses the larger count; the list starts with sensorCount
                    // nulls and grows only if an ID above that is written.
                    var outputCount = Math.Max(timeRow.Count, sensorCount);
                    var output = new List<TimeSpan?>(outputCount);

                    output.AddRange(Enumerable.Range(0, sensorCount).Select(_ => (TimeSpan?)null));
                    for (var arrayIndex = 0; arrayIndex < timeRow.Count; arrayIndex++)
                    {
                        var physicalId = ChannelMixer.FromArrayIndexToChannelId(arrayIndex);
                        var virtualId = this.GetMapping(physicalId);
                        // Channels mapped beyond sensorCount are dropped rather than extending the
                        // row.
                        if ((virtualId != DisabledChannelId) && (virtualId <= sensorCount))
                            Set(output, virtualId, timeRow[arrayIndex]);
                    }

                    return output;
                }
            }
        }

        public IList<TimeSpan?> ApplyMappings(IList<F3DRawData> readings, int sensorCount)
        {
            if (readings == null)
                return null;

            // Each reading carries two channels, hence the doubled capacity.
            var timeRow = new List<TimeSpan?>(readings.Count * 2);

            void Set(int index, TimeSpan? value)
            {
                // Readings may come in any order or skip IDs; gaps are padded with null.
                while (timeRow.Count <= index)
                    timeRow.Add(null);
                timeRow[index] = value;
            }

            for (int i = 0; i < readings.Count; i++)
            {
                var r = readings[i];
                // IDs are 1-based, so ID 1 lands at index 0.
                Set(r.ID1 - 1, r.Measurement1);
                Set(r.ID2 - 1, r.Measurement2);
            }

            return ApplyMappings(timeRow, sensorCount);
        }

        private void Set(List<TimeSpan?> list, int channelId, TimeSpan? value)
        {
            var index = ChannelMixer.FromChannelIdToArrayIndex(channelId);
            while (index >= list.Count)
                list.Add(null);
            list[index] = value;
        }

        private IEnumerable<int> ChannelsMappedTo(int toChannel)
        {
            for (int physicalChannelId = 1; physicalChannelId <= MaxSensorCount; physicalChannelId++)
            {
                if (this.GetMapping(physicalChannelId) == toChannel)
                    yield return physicalChannelId;
            }
        }

        /// <summary>
        /// Prints all redirections in a form <c>1→2</c> separated by spaces.
        /// Disabled sensors are printed with an icon, eg. <c>1🚫</c> (a.k.a. <c>NO ENTRY SIGN</c>).
        /// Sensors disabled become independent after resetting all mappings.
        /// </summary>
        /// <returns>
        /// Returns a string like
        /// <code>
        /// 1→2    4🚫
        /// </code>
        /// </returns>
        public override string ToString()
        {
            bool IsChannelRedirectedTo(int virtualChannelId)
            {
                for (int physicalChannelId = 1; physicalChannelId <= MaxSensorCount; physicalChannelId++)
                {
                    if (this.GetMapping(physicalChannelId) == virtualChannelId)
                        return true;
                }
                return false;
            }

            lock (this.syncLock)
            {
                if (this.IsIdentity)
                    return string.Empty;

                var sb = new StringBuilder();

                for (int physicalChannelId = 1; physicalChannelId <= MaxSensorCount; physicalChannelId++)
                {
                    if (this.IsDisabled(physicalChannelId))
                        continue;
                    PrintSensorRedirection(physicalChannelId, this.GetMapping(physicalChannelId));
                }
                for (int physicalChannelId = 1; physicalChannelId <= MaxSensorCount; physicalChannelId++)
                {
                    // A disabled channel is shown only if nothing is redirected into it, so "3→1
                    // 1🚫" would print just "3→1".
                    if (this.IsDisabled(physicalChannelId) && !IsChannelRedirectedTo(physicalChannelId))
                        PrintSensorRedirection(physicalChannelId, DisabledChannelId);
                }
                return sb.ToString();

                void PrintSensorRedirection(int physicalChannelId, int virtualChannelId)
                {
                    if (physicalChannelId == virtualChannelId)
                        return;
                    // Four spaces separate entries after the first; entries that map to themselves
                    // print nothing.
                    if (sb.Length > 1)
                        sb.Append("    ");
                    sb.Append(physicalChannelId.ToString(CultureInfo.InvariantCulture));
                    if (virtualChannelId == DisabledChannelId)
                    {
                        sb.Append("🚫");
                        return;
                    }
                    sb.Append('→');
                    sb.Append(virtualChannelId.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
