/*
 * Holds one navigation link for the learner desktop: its title, description, URL, target window,
 * kind of action and CSS class. Target and DisplayClass fall back to defaults when left blank, so
 * callers can set only what differs. SetTargetRoom fills the URL through a navigation provider
 * and, in one branch, also sets the lightbox flag, which has no public setter. ParseLinkType turns
 * text, either a number or a member name, into a LinkType.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.LearnerDesktop.Navigation
{
    public class ActionLink
    {
        
	/// <summary>
	/// The values are set explicitly and have gaps, so a numeric string is cast by these numbers
	/// and not by position; for example, "13" parses to News.
	/// </summary>
	public enum LinkType
	{
			Unknown = -1,
			Bookmark = 9,
			Appointment = 10,
			EducationHistory = 11,
			Announcement = 12,
			News = 13,
			Feedbacks = 15,
			LearningRecommendation = 16,
			PlatformUpdate=17,
			UserProfile=18,
			LearningPath=19,
			EduOfferLibrary=20,
            OrderTheme=70,
            OrderTraining=71,
            CreditPointsHistory = 60,
            ScoreBookingInfo = 61,
            RoomBooking = 80,
            AdminLink = 90
	}

	public enum Action
	{
		Info,
		Result,
		LearningPath,
		LearningStatus,
		Tutors,
		Goto,
		Create,
		Edit,
		Delete,
		Order,
        Bookmark, 
        Certificate,
        UserProfile,
        Responsible
	}

        private string _title;
        private string _description;
        private string _actionURL;
        private string _target;
        /// <summary>
        /// Left unset, this is Info, the enum's first member with value 0, so DisplayClass then
        /// falls back to "LD_Sprite_Button_Information".
        /// </summary>
        private Action _actionType;
        bool _forceLightBox;
        private string _displayClass;


        public ActionLink()
        {
        }

    public static LinkType ParseLinkType(string linkType)
    {
            // A numeric string returns here at once as a direct cast. Any parse failure is
            // swallowed so the text can be tried as a member name.
            try
            {
                return (LinkType)int.Parse(linkType);
            }
            catch { }

            // Enum.IsDefined with a string matches member names exactly and is case-sensitive:
            // "News" passes, while "news" raises ArgumentOutOfRangeException.
            if (!Enum.IsDefined(typeof(LinkType), linkType))
                throw new ArgumentOutOfRangeException(string.Format("{0} is not a valid LinkType", linkType));

            return (LinkType)Enum.Parse(typeof(LinkType), linkType);
    }
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        // Method sets ActionURL
        public void SetTargetRoom(ILearnerDesktopNavigationProvider page, string subRoomName, Dictionary<string, object> urlParams, string roomName = null)
        {
            
            // A given room name builds a link into that room and leaves _forceLightBox as it was.
            // Without one, the link stays in the current room.
            if (roomName != null)
            {
                _actionURL = page.ForwardLinkContentOnly(roomName, subRoomName, urlParams, true);

            }
            else
            {
                _actionURL = page.ForwardLinkContentOnly(subRoomName, urlParams, true);

                // The lightbox flag is only refreshed in this branch, copied from the sub-room
                // that the provider finds by the same name.
                SubRoom subRoom = page.FindSubRoom(subRoomName);
                _forceLightBox = subRoom.IsLightbox;
            }
        }
        public string ActionURL
        {
            get { return _actionURL; }
            set { _actionURL = value; }
        }
        public string Target
        {
            // Null or empty falls back to "_self", so the getter never returns an empty target.
            get { return String.IsNullOrEmpty(_target) ? "_self" : _target; }
            set { _target = value; }
        }
        public Action ActionType
        {
            get { return _actionType; }
            set { _actionType = value; }
        }
       
        /// <summary>
        /// Read-only; its only writer is SetTargetRoom.
        /// </summary>
        public bool ForceLightBox {
            get {
                return _forceLightBox;
            }
        }

        public string DisplayClass
        {
            get {

                string displayClass = _displayClass;

                // A whitespace-only value such as "  " counts as unset and is replaced by the
                // class derived from ActionType. A non-blank value is returned untrimmed.
                if (_displayClass == null || _displayClass.Trim().Equals(String.Empty))
                    displayClass = GetDisplayClass(_actionType);

                return displayClass;
            }
            set { _displayClass = value; }
        }

       
        /// <summary>
        /// Each of the 14 Action members has its own case, so the default branch is reached only by
        /// a cast value outside the enum. Create, Goto and default share "LD_Icon_Go", and Tutors
        /// and UserProfile share the tutor sprite.
        /// </summary>
        public static string GetDisplayClass(Action action)
    {
        string retVal = string.Empty;
        switch(action) 
        {
            case Action.LearningStatus:
                retVal = "LD_Sprite_Button_LearningStatus";
            break;
            case Action.Tutors:
                retVal = "LD_Sprite_Button_Tutor";
            break;
            case Action.Result:
                retVal = "LD_Sprite_Button_TestResults";
            break;
            case Action.LearningPath:
                retVal = "LD_Sprite_Button_LearningRecommendation";
            break;
            case Action.Bookmark:
                retVal = "LD_Sprite_Button_Bookmarks";
            break;
            case Action.Order:
                retVal = "LD_Sprite_Button_Booking";
            break;

            case Action.Info:
                retVal = "LD_Sprite_Button_Information";
            break;

            case Action.Edit:
                retVal = "LD_Sprite_Button_Edit";
            break;
            case Action.Create:
                retVal = "LD_Icon_Go";
            break;
            case Action.Delete:
                retVal = "LD_Icon_Delete";
            break;
            case Action.Goto:
                retVal = "LD_Icon_Go";
            break;
            case Action.Certificate:
                retVal = "LD_Sprite_Button_Certificate";
                break;
            case Action.UserProfile:
                retVal = "LD_Sprite_Button_Tutor";
                break;
            case Action.Responsible:
                retVal = "LD_Sprite_Button_Responsible";
                break;
            default:
                retVal = "LD_Icon_Go";
            break;

        }
     return retVal;
    }


        
    }
}
