/*
 * Packages one row of sensor times, or a metadata-only line, as an immutable value with quality
 * flags. Both public constructors build an F3DTimeRow and derive Status from it. Voltage comes
 * from the metadata's battery value when metadata is present, otherwise from the caller's last
 * known voltage. FromMetadataOnly builds a block with no time row and the XmlOrMetadataLineOnly
 * status.
 */
using System;
using System.Collections.Generic;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.SerialPort.Zennorio3D
{
    public struct F3DBlock
    {
        public F3DBlock(
            IList<TimeSpan?> readings,
            int sensorCount,
            F3DMetadata? metadata = null,
            int? lastKnownVoltage = null
        )
        {
            if (readings.NullReference())
                throw new ArgumentNullException().StoreFileLine();
            this.TimeRow = new F3DTimeRow(readings, sensorCount);
            this.Status = GetTimeRowFlags(this.TimeRow, sensorCount);
            // A row without metadata keeps reporting the voltage passed in by the caller, so the
            // value carries over between rows.
            this.Voltage = metadata.HasValue ? metadata.Value.Battery : lastKnownVoltage;
            this.Metadata = metadata;
        }
        public F3DBlock(
            IList<F3DRawData> readings,
            int sensorCount,
            F3DMetadata? metadata = null,
            int? lastKnownVoltage = null
        )
        {
            if (readings.NullReference())
                throw new ArgumentNullException(nameof(readings)).StoreFileLine();
            this.TimeRow = new F3DTimeRow(readings, sensorCount);
            this.Status = GetTimeRowFlags(this.TimeRow, sensorCount);
            this.Voltage = metadata.HasValue ? metadata.Value.Battery : lastKnownVoltage;
            this.Metadata = metadata;
        }
        private F3DBlock(F3DMetadata metadata)
        {
            this.TimeRow = null;
            this.Status = F3DStatus.XmlOrMetadataLineOnly;
            this.Voltage = metadata.Battery;
            this.Metadata = metadata;
        }

        public static F3DBlock FromMetadataOnly(F3DMetadata metadata) => new F3DBlock(metadata);

        /// <summary>
        /// The flags are OR-ed together. E.g. with sensorCount 4 and a row of five entries whose
        /// second is null, the result includes MissingSensor and ExtraSensor, plus
        /// TappedSensorUnknown if the tapped ID is -1.
        /// </summary>
        private static F3DStatus GetTimeRowFlags(F3DTimeRow timeRow, int sensorCount)
        {
            var status = F3DStatus.OK;

            // A TappedSensorID of -1 is taken to mean the tapped sensor is unknown.
            if (timeRow.TappedSensorID == -1)
            {
                status |= F3DStatus.TappedSensorUnknown;
            }

            // A row may have less elements than the total sensor count.
            for (int i = 0; i < timeRow.Count; i++)
            {
                if (timeRow[i] == null)
                {
                    status |= F3DStatus.MissingSensor;
                    // One gap is enough to set the flag, so the scan stops there.
                    break;
                }
            }

            if (timeRow.Count > sensorCount)
            {
                status |= F3DStatus.ExtraSensor;
            }

            for (int i = 0; i < timeRow.Count; i++)
            {
                if (timeRow[i] != null)
                {
                    // Only non-null entries are tested, and the first noisy one ends the scan.
                    if (F3DRawData.IsNoisySensorMeasurement(timeRow[i].Value))
                    {
                        status |= F3DStatus.NoisySensor;
                        break;
                    }
                }
            }

            return status;
        }

        public F3DStatus Status { get; }
        /// <summary>
        /// Null only for blocks made by FromMetadataOnly.
        /// </summary>
        public F3DTimeRow? TimeRow { get; }
        public int? Voltage { get; }
        public F3DMetadata? Metadata { get; }

        public override string ToString() => SafeString.InvariantFormat("{0} | {1} | {2}", this.Status, this.TimeRow, SafeString.DebugPrint(this.Voltage));
    }
}
