/*
 * Builds binary packets, one per call, each held in a single byte array: a network frame header, a
 * record frame header, a record body and a 4-byte trailer. AddRecord sizes and allocates the array
 * and fills both headers. The public Add methods then lay a typed view over the body at the
 * returned offset and write fields and sample arrays through properties or raw pointers. They call
 * RecalculateChecksum last, so the checksum covers the finished bytes. All packets from one
 * instance share the transmission id counter, which rises by one per packet, and packets over
 * 600000 bytes are refused with nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneMex.S7K
{
    public class Formatter
    {
        /// <summary>
        /// BEAMWIDTH_DEG, converted to radians, is written as both beamwidths of the settings
        /// record. BEAMANGLE_DEG is the spacing between the three receive beam angles.
        /// </summary>
        const double BEAMWIDTH_DEG = 10;
        const double BEAMANGLE_DEG = 2;

        /// <summary>
        /// Written into the body of every settings, detection, side scan and water column record,
        /// so all records from one formatter carry the same value.
        /// </summary>
        public readonly UInt64 sonar_serial_number;
        public readonly uint device_identifier;

        /// <summary>
        /// Copied into each packet's header and then incremented, so consecutive packets from this
        /// instance carry consecutive ids.
        /// </summary>
        UInt16 m_nextTransmissionId;
        UInt64 m_nextRemoteControlTrackingNumber;
        public Formatter()
        {
            sonar_serial_number = 0;
            device_identifier = 20;
            m_nextTransmissionId = 0;
            m_nextRemoteControlTrackingNumber = 1;
        }


        /// <summary>
        /// Multiplies by pi/180; for example, 10 degrees gives about 0.1745 radians.
        /// </summary>
        static double deg2rad(double deg) { return deg * 0.017453292519943295; }


        /// <summary>
        /// Wraps an already built record in a new network frame: rf.size bytes, covering header,
        /// body and checksum, starting at rf._Offset. The bytes are copied, so the returned
        /// RecordFrame views the new array and changes to it leave rf untouched. The checksum is
        /// not recalculated; the copied one is kept.
        /// </summary>
        public (NetworkFrame nf, RecordFrame rf) AddRecordFrame(RecordFrame rf)
        {
            UInt32 actualDataSize = rf.size;
            var packetSize = (uint)(NetworkFrame.SIZE + actualDataSize);
            // Oversized input yields (null, null) and does not use up a transmission id.
            if (packetSize > 600000)
            {
                return (null, null);
            }
            var buffer = new byte[packetSize];
            var nf = new NetworkFrame(buffer)
            {
                version = 5,
                offset = NetworkFrame.SIZE,
                total_packets = 1,
                total_records = 1,
                transmission_id = m_nextTransmissionId,
                packet_size = packetSize,
                total_size = actualDataSize,
                sequence_number = 0,
                destination_device_id = 0,
                destination_system_enumerator = 0,
                source_system_enumerator = 0,
                source_device_id = 0
            };
            m_nextTransmissionId++;
            Array.Copy(
                rf._Buffer, rf._Offset,
                nf.Buffer, NetworkFrame.SIZE,
                actualDataSize
            );

            var rf2 = new RecordFrame(nf.Buffer, NetworkFrame.SIZE);
            return (nf, rf2);
        }
        (NetworkFrame nf, RecordFrame rf, int dataOffset) AddRecord(SonarTime timeStamp, ushort enumerator, uint recordType, int dataSize, uint offsetOptional = 0, uint deviceIdentifier = 0)
        {
            // The record size counts the record frame header, the caller's body bytes and a 4-byte
            // checksum. For example, a 156-byte SonarSettings body gives RecordFrame.SIZE + 160.
            var actualDataSize = RecordFrame.SIZE + dataSize + 4; // Databytes + Checksum

            var packetSize = NetworkFrame.SIZE + actualDataSize;
            // On refusal all three values are null or zero; the Add methods below then return
            // nulls too, as AddRecordFrame does.
            if (packetSize > 600000)
            {
                return (null, null, 0);
            }
            var buffer = new byte[packetSize];
            var nf = new NetworkFrame(buffer)
            {
                version = 5,
                offset = NetworkFrame.SIZE,
                total_packets = 1,
                total_records = 1,
                transmission_id = m_nextTransmissionId,
                packet_size = (uint)packetSize,
                total_size = (uint)actualDataSize,
                sequence_number = 0,
                destination_device_id = 0,
                destination_system_enumerator = 0,
                source_system_enumerator = 0,
                source_device_id = 0
            };
            m_nextTransmissionId++;

            // The record frame header starts right after the network frame header. A
            // deviceIdentifier of 0 selects this formatter's device_identifier, which the
            // constructor sets to 20.
            var rf = new RecordFrame(nf.Buffer, NetworkFrame.SIZE)
            {
                version = 5,
                offset = 60,
                sync_pattern = 0xFFFF,
                size = (uint)actualDataSize,
                offset_optional = offsetOptional,
                identifier_optional = 0,
                time_stamp = timeStamp,
                records_version = 1,
                record_type = recordType,
                device_identifier = deviceIdentifier == 0 ? this.device_identifier : deviceIdentifier,
                reserved2 = 0,
                system_enumerator = enumerator,
                flags = 0,
                reserved3 = 0,
                reserved4 = 0,
                total_records = 0,
                fragment_number = 0
            };
            for (int i = actualDataSize - 4; i < actualDataSize; i++) { nf.Buffer[i] = 0; }
            // The third value is the absolute index in the packet array where the caller's body
            // begins, directly after both headers.
            return (nf, rf, NetworkFrame.SIZE + RecordFrame.SIZE);
        }





        /// <summary>
        /// Beam 0 points at +2 degrees, beam 1 at 0 and beam 2 at -2, returned in radians as about
        /// 0.0349, 0 and -0.0349.
        /// </summary>
        static float angle_radians_of_beam_index(int beam_index)
        {
            return (float)deg2rad(BEAMANGLE_DEG - beam_index * BEAMANGLE_DEG);
        }
        /// <summary>
        /// Only the ping number, sample rate, ping period, range, power, gain, sound velocity and
        /// pulse width come from the arguments. The serial number comes from this instance, and
        /// every other field is fixed.
        /// </summary>
        public (NetworkFrame nf, RecordFrame rf, SonarSettings ss) AddSonarSettings(SonarTime timeStamp, uint pingNumber, double pingPeriodSeconds, double sampleRate, double range_m, double power_dB, double gain_dB, double soundVelocityMS, double pulseWidthS)
        {
            var (nf, rf, dataOffset) = AddRecord(timeStamp, enumerator: 0, SonarSettings.RECORD_TYPE, SonarSettings.SIZE);
            if (nf == null) return (null, null, null);
            var d = new SonarSettings(nf.Buffer, dataOffset);
            d.sonar_serial_number = this.sonar_serial_number;
            d.ping_number = pingNumber;

            d.multi_ping = 0;
            d.frequency = 12000;
            d.sample_rate = (float)sampleRate;
            d.receiver_bandwidth = 0;
            d.pulse_width = (float)pulseWidthS;
            d.pulse_type = 1;
            d.pulse_envelope = 1;
            d.pulse_envelope_par = 0.1f;
            d.pulse_mode = 16;
            d.reserved = 0;
            d.max_ping_rate = 1;
            d.ping_period = (float)pingPeriodSeconds;
            d.range_selection = (float)range_m;
            d.power_selection = (float)power_dB;
            d.gain_selection = (float)gain_dB;
            d.control_flags = 0x19008200;   // Rx and Tx indipendent power and gain
            d.projector_magic_no = 1;
            d.steering_vertical = 0;
            d.steering_horizontal = 0;
            d.beamwidth_vertical = (float)deg2rad(BEAMWIDTH_DEG);
            d.beamwidth_horizontal = (float)deg2rad(BEAMWIDTH_DEG);
            d.focal_point = 10000000.0f;
            d.projector_weighting = 0;
            d.projector_weighting_par = 0;
            d.transmit_flags = 0;
            d.hydrophone_magic_no = 0;
            d.receive_weighting = 0;
            d.receive_weighting_par = 0;
            d.receive_flags = 1;
            d.receive_width = 0.0191986218f;
            d.range_minimum = 0.1f;
            d.range_maximum = 600;
            d.depth_minimum = -3.75295f;
            d.depth_maximum = 9.73249f;
            d.absorption = 25;
            d.sound_velocity = (float)soundVelocityMS;
            d.spreading = 35;
            d.reserved2 = 0;
            // Must follow the last field write, since the checksum is computed over the bytes as
            // they stand.
            rf.RecalculateChecksum();
            return (nf, rf, d);
        }

        public (NetworkFrame nf, RecordFrame rf, RawDetectionData rdd) AddRawDetectionData(SonarTime timeStamp, UInt32 ping_number, double sampling_rate, double tx_angle, double data_factor, Int16[] data, List<uint> data_results, double range_begin, double range_end)
        {
            var data_field_size = RawDetectionData.DataV2.SIZE;
            var number_of_detection_points_per_beam = data.Length;
            // Maps sample indices onto the whole range. data spans range_begin to range_end, so
            // scale is samples per range unit, and the offset is the index that range_begin would
            // have counted from zero. For example, 1000 samples over 5 to 25 give a scale of 50
            // and an offset of 250.
            double scale = number_of_detection_points_per_beam / (range_end - range_begin);
            int detection_point_offset = (int)(range_begin * scale);
            
            // nuber_detection_points ==3*data_results.Count
            var (nf, rf, dataOffset) = AddRecord(timeStamp, enumerator: 0, RawDetectionData.RECORD_TYPE, RawDetectionData.SIZE + (int)data_field_size * 3 * data_results.Count);
            if (nf == null) return (null, null, null);
            var d = new RawDetectionData(nf.Buffer, dataOffset)
            {
                sonar_serial_number = sonar_serial_number, // has to be the same as othwer messages!
                ping_number = ping_number,       // same for all related messages
                multi_ping = 0,
                number_detection_points = (UInt32)(3 * data_results.Count),
                data_field_size = data_field_size,
                detection_algorithm = 3,
                flags = 1,
                sampling_rate = (float)sampling_rate,
                tx_angle = (float)tx_angle,
                applied_roll = 0
            };
            rf.records_version = 1;
            // With no results, the record carries zero detection points and only its fixed part.
            if (data_results.Count > 0)
            {
                unsafe
                {
                    fixed (byte* nf_buf_ptr = nf.Buffer)
                    {
                        // The entries follow the fixed part of the body. The pointer is valid only
                        // inside the fixed block, which pins nf.Buffer so the array cannot move.
                        RawDetectionData.DataV2* e = (RawDetectionData.DataV2*)(nf_buf_ptr + dataOffset + RawDetectionData.SIZE);
                        // Every result is written once per beam, in beam-major order at entry beam
                        // * Count + dr_index. With 4 results, beam 2's third entry is at 10. Each
                        // entry of data_results must be a valid index into data.
                        for (int beam = 0; beam < 3; beam++)
                        {
                            for (int dr_index = 0; dr_index < data_results.Count; dr_index++)
                            {
                                var detection_point_raw = data_results[dr_index];
                                // The strength is the magnitude of the scaled sample, so negative
                                // samples give positive values.
                                var val = Math.Abs(data_factor * data[detection_point_raw]);
                                RawDetectionData.DataV2* e_i = (e + beam * data_results.Count + dr_index);
                                e_i->v1.beam_descriptor = (UInt16)beam;
                                // Shifts the index within data to an index counted from range
                                // zero; for example, raw 40 plus an offset of 250 gives 290.
                                e_i->v1.detection_point = detection_point_raw + detection_point_offset;
                                e_i->v1.rx_angle = angle_radians_of_beam_index(beam);
                                e_i->v1.flags = 1;
                                e_i->v1.quality = 3;
                                e_i->v1.uncertainty = 0.01f;
                                e_i->v1.signal_strength = (float)val;
                                e_i->min_limit = 0;
                                e_i->max_limit = number_of_detection_points_per_beam;
                            }
                        }
                    }
                }
            }
            rf.RecalculateChecksum();
            return (nf, rf, d);
        }
        /// <summary>
        /// Copies src.Length values with no bound check on dst, so the caller must have reserved
        /// that many Int16 slots.
        /// </summary>
        private static unsafe void memcpy16(Int16* dst, Int16[] src)
        {
            for (int i = 0; i < src.Length; i++)
            {
                dst[i] = src[i];
            }
        }
        /// <summary>
        /// Lays out exactly three sample arrays of samples_per_side Int16 values each, back to back
        /// after the fixed body. Every array in samples must have the same length as samples[0].
        /// </summary>
        public (NetworkFrame nf, RecordFrame rf, SideScanData ssd) AddSideScanData(SonarTime timeStamp, UInt32 ping_number, Int16[][] samples, int nadir_depth_samples)
        {
            var samples_per_side = (UInt32)samples[0].Length;
            int sampleSize = 2;
            // For example, 500 samples per side give 3 * 500 * 2 = 3000 data bytes.
            int totalSampleSize = 3 * (int)samples_per_side * sampleSize;
            int dataSize = SideScanData.SIZE + totalSampleSize;
            var (nf, rf, dataOffset) = AddRecord(timeStamp, enumerator: 0, SideScanData.RECORD_TYPE, dataSize);
            if (nf == null) return (null, null, null);
            var d = new SideScanData(nf.Buffer, dataOffset);
            d.sonar_serial_number = sonar_serial_number;
            d.ping_number = ping_number;
            d.multi_ping = 0;
            d.beam_position = 0;
            // The value 16 is always set, and 0x01 is OR-ed in only when nadir_depth_samples is
            // positive.
            d.control_flags = (uint)(16 | (nadir_depth_samples > 0 ? 0x01 : 0));
            d.samples_per_side = samples_per_side;
            d.nadir_depth = (uint)nadir_depth_samples;
            d.beams_per_side = 1;
            d.current_beam_number = 1;
            d.bytes_per_sample = 2;
            d.data_types = 0;
            // Actual Data
            unsafe
            {
                fixed (byte* nf_buf_ptr = nf.Buffer)
                {
                    const int dataOffset_PingInfo = SideScanData.SIZE;
                    var ptr = (Int16*)(nf_buf_ptr + dataOffset + dataOffset_PingInfo);
                    for (int i = 0; i < samples.Length; i++)
                    {
                        // Pointer arithmetic counts Int16 elements, so array i starts i *
                        // samples_per_side * 2 bytes after ptr.
                        memcpy16(ptr + i * samples_per_side, samples[i]);
                    }
                    // For example, two arrays fill slots 0 and 1, and slot 2 gets a second copy of
                    // array 1.
                    for (int i = samples.Length; i < 3; i++)
                    {
                        // Fill with last array
                        memcpy16(ptr + i * samples_per_side, samples.Last());
                    }
                }
            }
            rf.RecalculateChecksum();
            return (nf, rf, d);
        }
        /// <summary>
        /// Writes the same data array into every element, scaled by data_factor and stored as
        /// absolute values truncated to Int16. An n_beams of zero or less selects three elements.
        /// range_begin and range_end do not affect the output.
        /// </summary>
        public (NetworkFrame nf, RecordFrame rf, GenericWaterColumnData gwc) AddGenericWaterColumnData(SonarTime timeStamp, UInt32 ping_number, double data_factor, float[] data, double range_begin, double range_end, int n_beams)
        {
            var number_elements = n_beams > 0 ? n_beams : 3;
            const int elementSize = 2;

            var number_of_detection_points_per_beam = data.Length;

            int firstSample = 0;
            var totalSamples = firstSample + number_of_detection_points_per_beam;

            // The body is the header, then one descriptor per element, then one sample array per
            // element. For example, 3 elements of 100 samples need HEADER_SIZE + 3 *
            // (Descriptor.SIZE + 200) bytes.
            var dataSize = GenericWaterColumnData.HEADER_SIZE + number_elements * (GenericWaterColumnData.Descriptor.SIZE + totalSamples * elementSize);
            var (nf, rf, dataOffset) = AddRecord(timeStamp, enumerator: 0, GenericWaterColumnData.RECORD_TYPE, dataSize);
            if (nf == null) return (null, null, null);
            var d = new GenericWaterColumnData(nf.Buffer, dataOffset);
            unsafe
            {
                fixed (byte* nf_buf_ptr = nf.Buffer)
                {
                    d.sonar_serial_number = sonar_serial_number;
                    d.ping_number = ping_number;
                    d.multi_ping = 0;
                    d.number_elements = (ushort)number_elements;   // amounts of descriptors and arrays
                    d.reserved = 0;
                    d.number_samples = (uint)totalSamples;     // // total number of samples in all arrays
                    d.record_subset_flag = 0;
                    d.row_column_flag = 0;
                    d.reserved2 = 0;
                    d.data_sample_types = 2;              // i2 = 2

                    var dataOffset_descriptor = dataOffset + GenericWaterColumnData.HEADER_SIZE;
                    var descriptors = nf_buf_ptr + dataOffset_descriptor;
                    // The sample arrays begin after all descriptors, so beam b's array starts b *
                    // data.Length * 2 bytes into this region.
                    var data_buffer = descriptors + (GenericWaterColumnData.Descriptor.SIZE * number_elements);

                    for (int beam = 0; beam < number_elements; beam++)
                    {
                        var descriptor = (GenericWaterColumnData.Descriptor*)(descriptors + beam * GenericWaterColumnData.Descriptor.SIZE);
                        var dataPtr = (Int16*)(data_buffer + beam * number_of_detection_points_per_beam * elementSize);
                        descriptor->beam_or_element_number = (ushort)beam;
                        descriptor->first_sample_number = (uint)firstSample;
                        // The last index is inclusive: 100 samples from sample 0 give 0 to 99.
                        descriptor->last_sample_number = (uint)(firstSample + number_of_detection_points_per_beam - 1);

                        var samplePtr = dataPtr + firstSample;
                        for (int i = 0; i < number_of_detection_points_per_beam; i++)
                        {
                            *samplePtr = (Int16)Math.Abs(data[i] * data_factor);
                            samplePtr++;
                        }
                    }
                }
            }
            // Computed only after the header, descriptors and samples are all written.
            rf.RecalculateChecksum();
            return (nf, rf, d);
        }
    }
}
