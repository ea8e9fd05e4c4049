/*
 * Extends the object model with the settings of a protocol type, whose setters go through
 * TrackChange just like the base texts. The constructor fixes Type, so the base save passes
 * ProtocolType to BOObjects.ChangeObject. MainVersion has no storage of its own and is another
 * name for the base Version.
 */
using System;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// A protocol type: an object of type ProtocolType with the settings that decide what a
    /// training agenda of that type requires.
    /// </summary>
    [Serializable]
    public class ProtocolTypeModel : ObjectModel
    {
        /// <summary>
        /// Backing fields for the settings below; each one is written only through TrackChange in
        /// its setter.
        /// </summary>
        private bool _displayCompetencies;
        private bool _methodEntryRequired;
        private bool _mediaEntryRequired;
        private bool _manualAgendaPointScorable;
        private bool _mandatoryMainFocus;
        private bool _agendaRequired;
        private string _pattern;

        public ProtocolTypeModel()
        {
            // Set here because ObjectModel.SaveDataToDatabase hands Type to
            // BOObjects.ChangeObject; with any other value the object would be saved as that other
            // type.
            Type = BOObjects.ObjectType.ProtocolType;
        }

        public bool DisplayCompetencies
        {
            get => _displayCompetencies;
            // The setter stores what TrackChange returns for the new and old value, so assigning
            // any of these settings counts as a change, unlike MainVersion, which is
            // NotViewEquatable.
            set => _displayCompetencies = TrackChange(value, _displayCompetencies);
        }

        public bool MethodEntryRequired
        {
            get => _methodEntryRequired;
            set => _methodEntryRequired = TrackChange(value, _methodEntryRequired);
        }

        public bool MediaEntryRequired
        {
            get => _mediaEntryRequired;
            set => _mediaEntryRequired = TrackChange(value, _mediaEntryRequired);
        }

        public bool ManualAgendaPointScorable
        {
            get => _manualAgendaPointScorable;
            set => _manualAgendaPointScorable = TrackChange(value, _manualAgendaPointScorable);
        }

        public bool MandatoryMainFocus
        {
            get => _mandatoryMainFocus;
            set => _mandatoryMainFocus = TrackChange(value, _mandatoryMainFocus);
        }

        public bool AgendaRequired
        {
            get => _agendaRequired;
            set => _agendaRequired = TrackChange(value, _agendaRequired);
        }

        public string Pattern
        {
            get => _pattern;
            // The pattern is stored as given; nothing in this class checks its form or handles a
            // null.
            set => _pattern = TrackChange(value, _pattern);
        }

        /// <summary>
        /// The object's main version, which the protocol type procedures assign; the same value
        /// as Version.
        /// </summary>
        [NotViewEquatable]
        public int? MainVersion
        {
            // Reading or writing MainVersion reads or writes the base Version, so setting
            // MainVersion to 3 makes Version 3 as well.
            get => Version;
            set => Version = value;
        }
    }
}
