/*
 * Tests of the link builders and access checkers created by LinkerFactory, along with the
 * custom-room, reset-password and action-link helpers. Most cases build a LinkSpecification, get a
 * generator from the factory with a mandator whose menu maps rooms to menu ids, and parse the
 * generated URL's query to check page, sub-room, id parameter, menu, mandator and module.
 * LinkerDatabaseTests fills items and modules through raw SQL, then checks the loaded info-tab
 * properties, the module link's sub-room and how a checker changes a direct link to a blocked
 * item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Veldabex.BizObjects.LearnerDesktop.Navigation;
using Veldabex.BizObjects.Linker;
using Veldabex.BizObjects.Linker.AccessibilityCheckers;
using Veldabex.BizObjects.Linker.Generators;
using Veldabex.BizObjects.ViewModelManager;
using Veldabex.Core.Enums;
using Veldabex.Web.UI.ViewModel.Tabs;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;

namespace Veldabex.BizObjects.Tests
{
    public class LinkerTests
    {
        private static readonly Guid ItemId = Guid.NewGuid();
        private static readonly Guid ModuleId = Guid.NewGuid();
        /// <summary>
        /// The request's module_id is copied into most generated links; its Room=Old is never
        /// carried over.
        /// </summary>
        private static readonly Uri Request = new Uri($"http://lms.example/app/Desktop.aspx?module_id={ModuleId}&Room=Old");

        /// <summary>
        /// Menu ids 5, 6 and 8 belong to the Curriculum, News and EduOffers rooms; the generators
        /// read the Menu parameter from these entries.
        /// </summary>
        private static Mandator MandatorWithMenu()
        {
            var mandator = TestData.Mandator();
            mandator.MenuManager = new MenuManager(new[] { new MenuEntry { Id = 5, RoomCodeKey = "Curriculum" }, new MenuEntry { Id = 6, RoomCodeKey = "News" }, new MenuEntry { Id = 8, RoomCodeKey = "EduOffers" } });
            return mandator;
        }

        /// <summary>
        /// Builds the generator through the factory with the shared request and the "/app"
        /// application path.
        /// </summary>
        private static ILinkGenerator Generator(LinkedObjectType type, Mandator mandator, ItemLinkType linkType)
        {
            var spec = new LinkSpecification(linkType) { LinkedObjectId = ItemId.ToString(), LinkedObjectType = type };
            return LinkerFactory.CreateGenerator(spec, mandator, TestData.User(mandator), Request, "/app");
        }

        /// <summary>
        /// Each case gives the page, sub-room, id parameter and menu id expected for one object
        /// type. directStarts says whether the direct link adds AutoStart=1.
        /// </summary>
        [Theory]
        [InlineData(LinkedObjectType.Test, "/app/Desktop.aspx", "TestInfo", "item_id", "5", true)]
        [InlineData(LinkedObjectType.LearningProgram, "/app/default.aspx", "LearningProgramInfo", "item_id", "5", true)]
        [InlineData(LinkedObjectType.Video, "/app/Desktop.aspx", "VideoInfo", "item_id", "5", true)]
        [InlineData(LinkedObjectType.Training, "/app/Desktop.aspx", "TrainingInfo", "item_id", "5", false)]
        [InlineData(LinkedObjectType.TrainingTitle, "/app/Desktop.aspx", "TrainingTitleInfo", "item_id", "5", false)]
        [InlineData(LinkedObjectType.EduOffer, "/app/Default.aspx", "EduOfferInfo", "eduOffer_id", "5", false)]
        [InlineData(LinkedObjectType.Forum, "/app/Desktop.aspx", "Forum", "id", "41", false)]
        [InlineData(LinkedObjectType.News, "/app/Desktop.aspx", "NewsDetails", "message_id", "6", false)]
        public void InfoAndDirectLinksOpenTheItemsPageForTheMandator(LinkedObjectType type, string page, string subRoom, string idParam, string menu, bool directStarts)
        {
            var mandator = MandatorWithMenu();

            var info = new Uri(Generator(type, mandator, ItemLinkType.Info).GenerateLink());
            var direct = new Uri(Generator(type, mandator, ItemLinkType.Direct).GenerateLink());

            var query = HttpUtility.ParseQueryString(info.Query);
            Assert.Equal("lms.example", info.Host);
            Assert.Equal(page, info.AbsolutePath);
            Assert.Equal(subRoom, query["SubRoom"]);
            Assert.Equal(ItemId.ToString(), query[idParam]);
            Assert.Equal(menu, query["Menu"]);
            Assert.Equal(mandator.Id.ToString(), query["mandator_id"]);
            Assert.Null(query["AutoStart"]);
            // TrainingTitle, EduOffer and News links do not carry the request's module_id.
            if (type != LinkedObjectType.TrainingTitle && type != LinkedObjectType.EduOffer && type != LinkedObjectType.News)
                Assert.Equal(ModuleId.ToString(), query["module_id"]);
            Assert.Equal(directStarts ? "1" : null, HttpUtility.ParseQueryString(direct.Query)["AutoStart"]);
        }

        [Fact]
        public void TopicAreaOffersOnlyTheDirectLinkInTheCatalogue()
        {
            var mandator = MandatorWithMenu();

            // A topic area has only a direct link, into the EduOffers room (menu 8); asking for
            // its info link throws NotImplementedException.
            var link = new Uri(Generator(LinkedObjectType.TopicArea, mandator, ItemLinkType.Direct).GenerateLink());

            Assert.Equal("EduOffers", HttpUtility.ParseQueryString(link.Query)["Room"]);
            Assert.Equal("8", HttpUtility.ParseQueryString(link.Query)["Menu"]);
            Assert.Throws<NotImplementedException>(() => Generator(LinkedObjectType.TopicArea, mandator, ItemLinkType.Info).GenerateLink());
        }

        [Fact]
        public void UnassignedCatalogueItemGetsTheCatalogueInfoLinkWhateverItsType()
        {
            var mandator = MandatorWithMenu();
            var spec = new LinkSpecification(ItemLinkType.Direct) { LinkedObjectId = ItemId, LinkedObjectType = LinkedObjectType.Test };

            // With no user and the last argument true, even a Test item gets the catalogue info
            // link. That link has EduOffers, TestInfo and menu 8, and the request's module_id is
            // not copied.
            var link = LinkerFactory.CreateGenerator(spec, mandator, null, Request, "/app", true).GenerateLink();

            Assert.Equal($"http://lms.example/app/default.aspx?Room=EduOffers&SubRoom=TestInfo&item_id={ItemId}&itemtype=2&Menu=8&mandator_id={mandator.Id}", link);
        }

        [Fact]
        public void FactoryRefusesAnObjectTypeWithoutGenerator()
        {
            var spec = new LinkSpecification(ItemLinkType.Info) { LinkedObjectId = ItemId, LinkedObjectType = LinkedObjectType.Information };

            // The factory has no generator for Information and throws as soon as it is asked.
            Assert.Throws<NotImplementedException>(() => LinkerFactory.CreateGenerator(spec, MandatorWithMenu(), null, Request, "/app"));
        }

        /// <summary>
        /// An inaccessible object always gives false. An accessible one gives true when the link it
        /// needs was generated. A topic area asked for its info link gives false even with both
        /// links generated.
        /// </summary>
        [Theory]
        [InlineData(LinkedObjectType.Document, ItemLinkType.Info, true, true, false, true)]
        [InlineData(LinkedObjectType.Document, ItemLinkType.Info, false, true, true, false)]
        [InlineData(LinkedObjectType.Video, ItemLinkType.Auto, true, false, true, true)]
        [InlineData(LinkedObjectType.TrainingTitle, ItemLinkType.Info, true, true, true, true)]
        [InlineData(LinkedObjectType.TopicArea, ItemLinkType.Direct, true, false, true, true)]
        [InlineData(LinkedObjectType.TopicArea, ItemLinkType.Direct, false, false, true, false)]
        [InlineData(LinkedObjectType.TopicArea, ItemLinkType.Info, true, true, true, false)]
        [InlineData(LinkedObjectType.EduOffer, ItemLinkType.Direct, true, true, true, true)]
        public void AccessCheckerOpensOnlyAccessibleObjectsAndTheLinkTypesTheyOffer(LinkedObjectType type, ItemLinkType linkType,
            bool isAccessible, bool infoLinkGenerated, bool linkGenerated, bool expected)
        {
            var details = new LinkDetails
            {
                LinkedObjectId = ItemId, LinkedObjectType = type, LinkType = linkType, IsAccessible = isAccessible,
                IsInfoLinkGenerated = infoLinkGenerated, IsLinkGenerated = linkGenerated,
                IsEduCatalogItemAndUnassigned = type == LinkedObjectType.EduOffer
            };

            Assert.Equal(expected, LinkerFactory.CreateLinkAccessor(details, TestData.User(MandatorWithMenu())).IsLinkAccessible());
            // None of these cases changes the link type, unlike the blocked document case in
            // LinkerDatabaseTests.
            Assert.Equal(linkType, details.LinkType);
        }

        [Fact]
        public void TestLinkTakesTheRequestsIdsBeforeTheOptionalOnes()
        {
            var offerInRequest = Guid.NewGuid();
            var request = new Uri($"http://lms.example/app/Desktop.aspx?eduOffer_id={offerInRequest}");
            var optional = new Dictionary<string, string> { ["eduOffer_id"] = Guid.NewGuid().ToString(), ["module_id"] = ModuleId.ToString() };
            var spec = new LinkSpecification(ItemLinkType.Info) { LinkedObjectId = ItemId, LinkedObjectType = LinkedObjectType.Poll };

            // The request's eduOffer_id wins over the optional one. module_id, missing from the
            // request, is taken from the optional dictionary and removed from it, while the unused
            // eduOffer_id entry stays.
            var link = new Uri(new TestLinkGenerator(spec, MandatorWithMenu(), request, "/app", ItemType.Poll, optional).GenerateLink());

            var query = HttpUtility.ParseQueryString(link.Query);
            Assert.Equal("PollInfo", query["SubRoom"]);
            Assert.Equal(offerInRequest.ToString(), query["eduOffer_id"]);
            Assert.Equal(ModuleId.ToString(), query["module_id"]);
            Assert.True(optional.ContainsKey("eduOffer_id"));
            Assert.False(optional.ContainsKey("module_id"));
        }

        [Fact]
        public void CustomRoomLinkKeepsTheRequestsOtherParametersButNotItsRoomOrModule()
        {
            var mandatorId = Guid.NewGuid();
            var request = new Uri($"http://lms.example/app/Desktop.aspx?Room=Old&SubRoom=OldSub&Menu=3&module_id={ModuleId}&keep=1");
            // Setting Room and the Menu parameter replaces the request's Room, SubRoom, Menu and
            // module_id. Other parameters such as keep=1 are kept, and mandator_id is appended
            // last.
            var generator = new CustomRoomLinkGenerator(request, mandatorId, "/app") { Room = "News" };
            generator.Parameters[UrlParams.Menu] = 7;

            Assert.Equal($"http://lms.example/app/Desktop.aspx?Room=News&Menu=7&keep=1&mandator_id={mandatorId}", generator.GenerateLink());
            // An empty application path is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new CustomRoomLinkGenerator(request, mandatorId, ""));
        }

        [Theory]
        [InlineData("https://lms.example/app", null, "https://lms.example/app/")]
        [InlineData("https://lms.example/app", "http://other.example/inst/", "http://other.example/inst/")]
        [InlineData("https://lms.example", "inst/", "https://lms.example/inst/")]
        public void ResetPasswordLinkOpensTheLoginPageWithTheCode(string baseExternalUrl, string instanceLink, string expectedBase)
        {
            // Without an instance link, the base is BaseExternalUrl plus a trailing slash. An
            // absolute instance link replaces it, and a relative one is joined onto it.
            var mandator = TestData.Mandator(new Dictionary<string, string> { ["BaseExternalUrl"] = baseExternalUrl });
            var code = Guid.NewGuid();

            var link = new ResetPasswordLinkGenerator(new LinkSpecification(), mandator, code, instanceLink).GenerateLink();

            Assert.Equal($"{expectedBase}Login/Login.aspx?mandator_id={mandator.Id}&resetCode={code}", link);
        }

        [Theory]
        [InlineData("13", ActionLink.LinkType.News)]
        [InlineData("AdminLink", ActionLink.LinkType.AdminLink)]
        [InlineData("5", (ActionLink.LinkType)5)]
        public void ActionLinkTypeIsReadAsNumberOrName(string text, ActionLink.LinkType expected)
        {
            // A number is cast even to an unnamed value (5); a name must match a member.
            Assert.Equal(expected, ActionLink.ParseLinkType(text));
        }

        [Fact]
        public void ActionLinkTypeOfUnknownNameIsRefused()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => ActionLink.ParseLinkType("Bogus"));
        }

        [Theory]
        [InlineData(null, ActionLink.Action.Result, "LD_Sprite_Button_TestResults")]
        [InlineData("  ", ActionLink.Action.UserProfile, "LD_Sprite_Button_Tutor")]
        [InlineData(null, ActionLink.Action.Create, "LD_Icon_Go")]
        [InlineData("Own", ActionLink.Action.Delete, "Own")]
        public void ActionLinkDisplayClassFallsBackToTheActionsIcon(string displayClass, ActionLink.Action action, string expected)
        {
            // A null or blank display class falls back to the icon for the action, while a set
            // class is kept; Target defaults to "_self".
            var link = new ActionLink { ActionType = action, DisplayClass = displayClass };

            Assert.Equal(expected, link.DisplayClass);
            Assert.Equal("_self", link.Target);
        }
    }

    /// <summary>
    /// The info tabs and the module links, filled from the database made from database/*.sql.
    /// </summary>
    [Collection("Database")]
    public class LinkerDatabaseTests
    {
        /// <summary>
        /// Mandator id shared by every row these tests insert.
        /// </summary>
        private static readonly Guid MandatorId = Guid.NewGuid();

        /// <summary>
        /// Inserts an item (type 4) and a module with the same id. The texts stored there are what
        /// the tabs and links below read back.
        /// </summary>
        private static Guid NewModule(int viewMode)
        {
            var id = Guid.NewGuid();
            Sql("INSERT INTO tblItems (id, mandator_id, itemType_id, title, trainerInfo, tag) VALUES (@id, @m, 4, 'Safety', 'Two trainers', 'SAFE-1')", new { id, m = MandatorId });
            Sql("INSERT INTO tblModules (id, mandator_id, title, viewMode, target, participants, trainers) VALUES (@id, @m, 'Safety', @viewMode, 'Work safely', 'Everyone', 'Ann Lee')",
                new { id, m = MandatorId, viewMode });
            return id;
        }

        [Fact]
        public void ModuleDetailTabHoldsTheItemsAndTheModulesTexts()
        {
            var module = NewModule(0);
            var props = new DetailModuleInfoTab.Properties();

            // Loading fills the trainer info and code from the item row, and the target,
            // participants and trainers from the module row; CourseUnits is left without a value.
            LoadDetailModuleInfoProperties.Load(module, null, props);

            Assert.Equal(new[] { "Two trainers", "SAFE-1", "Work safely", "Everyone", "Ann Lee" },
                new[] { props.TrainerInfo.Value, props.CodeKey.Value, props.LearningTarget.Value, props.Participants.Value, props.Trainers.Value });
            Assert.False(props.CourseUnits.HasValue);
        }

        [Theory]
        [InlineData(0, "ModuleInfoList")]
        [InlineData(1, "ModuleInfoGrouping")]
        [InlineData(2, "ModuleInfoLearningPath")]
        public void ModuleInfoLinkOpensTheSubRoomOfItsViewMode(int viewMode, string subRoom)
        {
            var module = NewModule(viewMode);
            var mandator = TestData.Mandator();
            mandator.MenuManager = new MenuManager(new MenuEntry[0]);
            var spec = new LinkSpecification(ItemLinkType.Direct) { LinkedObjectId = module, LinkedObjectType = LinkedObjectType.Module };

            // The module's viewMode picks the sub-room: 0 a list, 1 a grouping, 2 a learning path.
            // ShowItems=1 is always added.
            var link = new Uri(LinkerFactory.CreateGenerator(spec, mandator, null, new Uri("http://lms.example/app/Desktop.aspx"), "/app").GenerateLink());

            var query = HttpUtility.ParseQueryString(link.Query);
            Assert.Equal(subRoom, query["SubRoom"]);
            Assert.Equal(module.ToString(), query["module_id"]);
            Assert.Equal("1", query["ShowItems"]);
        }

        [Theory]
        [InlineData(1, ItemLinkType.Info, true)]
        [InlineData(-1, ItemLinkType.Direct, false)]
        public void DirectLinkToAnItemBlockedForTheUserIsDemotedToItsInfoLink(int moduleStartsInDays, ItemLinkType expectedType, bool expectedAccessible)
        {
            // The document is set to become available in the module one day from now or one day
            // ago.
            var module = NewModule(0);
            var document = Guid.NewGuid();
            Sql("INSERT INTO tblItems (id, mandator_id, itemType_id, title) VALUES (@document, @m, 5, 'Rules')", new { document, m = MandatorId });
            Sql("INSERT INTO tblModuleItems (module_id, item_id, availableFrom) VALUES (@module, @document, @from)",
                new { module, document, from = DateTime.Now.AddDays(moduleStartsInDays) });
            var details = new LinkDetails
            {
                LinkedObjectId = document, LinkedObjectType = LinkedObjectType.Document, LinkType = ItemLinkType.Direct,
                IsAccessible = true, IsInfoLinkGenerated = true, IsLinkGenerated = false
            };

            // Creating the checker changes the details: a document not yet available gets its
            // direct link turned into an info link, which is accessible because an info link was
            // generated. Once available, it stays direct and is refused, since no direct link was
            // generated.
            var checker = LinkerFactory.CreateLinkAccessor(details, TestData.User(TestData.Mandator()));

            Assert.Equal(expectedType, details.LinkType);
            Assert.Equal(expectedAccessible, checker.IsLinkAccessible());
        }

        [Fact]
        public void TutorTabListsTheItemsTutorsAndJoinsTheirNames()
        {
            var item = NewModule(0);
            foreach (var tutor in new[] { new { first = "Alan", last = "Turing", title = (string)null }, new { first = "Ada", last = "Lovelace", title = "Dr." } })
            {
                // descUserCn is set to the last name so the next insert can find the tutor's
                // user_id.
                Sql("INSERT INTO tblUsers (mandator_id, descUserCn, firstname, lastname, title, email) VALUES (@m, @last, @first, @last, @title, 'tutor@example.org')",
                    new { m = MandatorId, tutor.first, tutor.last, tutor.title });
                Sql("INSERT INTO tblItemTutors (item_id, user_id) SELECT @item, user_id FROM tblUsers WHERE mandator_id = @m AND descUserCn = @last", new { item, m = MandatorId, tutor.last });
            }
            var list = new List<TutorItemInfoTab.Properties>();
            var details = new DetailModuleInfoTab.Properties();

            // The same loader fills both the per-tutor list and the joined text on the detail tab.
            LoadTutorItemInfoProperties.Load(item, MandatorId, list);
            LoadTutorItemInfoProperties.Load(item, MandatorId, details);

            // Tutors come back ordered by last name. IsOnline is set to false with no label, and
            // every tutor has a UserId.
            Assert.Equal(new[] { "Lovelace", "Turing" }, list.Select(tutor => tutor.LastName.Value));
            Assert.True(list.All(tutor => tutor.IsOnline.HasValue && !tutor.IsOnline.Value && tutor.IsOnline.Label == null && tutor.UserId.HasValue));
            // The names are joined with ", " and include Lovelace's title, which gives the string
            // its leading space.
            Assert.Equal(" Dr. Ada Lovelace, Alan Turing", details.TutorInfo.Value);
        }
    }
}
