// Stands in for the MidiParser package's MidiFile: a standard MIDI file, read through NAudio.Midi.
using System;
using System.IO;

namespace MidiParser
{
    public class MidiFile
    {
        /// <summary>
        /// Reads the file's tracks. Only note and meta events are kept; other channel events
        /// (controllers, program changes, pitch bends) and system exclusive messages are left out.
        /// A NoteOn with velocity 0 counts as a NoteOff, as the MIDI standard has it.
        /// </summary>
        public MidiFile(byte[] data)
        {
            NAudio.Midi.MidiFile file;
            using (var stream = new MemoryStream(data))
            {
                file = new NAudio.Midi.MidiFile(stream, false);
            }

            TicksPerQuarterNote = file.DeltaTicksPerQuarterNote;
            Tracks = new MidiTrack[file.Tracks];
            for (int i = 0; i < file.Tracks; i++)
            {
                Tracks[i] = new MidiTrack();
                foreach (NAudio.Midi.MidiEvent source in file.Events[i])
                {
                    MidiEvent midiEvent = Convert(source);
                    if (midiEvent != null)
                    {
                        Tracks[i].MidiEvents.Add(midiEvent);
                    }
                }
            }
        }

        public int TicksPerQuarterNote { get; }

        public MidiTrack[] Tracks { get; }

        private static MidiEvent Convert(NAudio.Midi.MidiEvent source)
        {
            var midiEvent = new MidiEvent { Time = (int)source.AbsoluteTime };

            if (source is NAudio.Midi.NoteEvent note
                && (NAudio.Midi.MidiEvent.IsNoteOn(source) || NAudio.Midi.MidiEvent.IsNoteOff(source)))
            {
                midiEvent.MidiEventType = NAudio.Midi.MidiEvent.IsNoteOn(source) ? MidiEventType.NoteOn : MidiEventType.NoteOff;
                midiEvent.Channel = note.Channel;
                midiEvent.Arg1 = note.NoteNumber;
                midiEvent.Arg2 = note.Velocity;
                return midiEvent;
            }

            if (source is NAudio.Midi.MetaEvent meta)
            {
                midiEvent.MidiEventType = MidiEventType.MetaEvent;
                midiEvent.Arg1 = (int)meta.MetaEventType;
                if (meta is NAudio.Midi.TempoEvent tempo)
                {
                    midiEvent.Arg2 = (int)Math.Round(tempo.Tempo);
                }
                return midiEvent;
            }

            return null;
        }
    }
}
