/*
 * Declares the enumerations nested in the partial class BOUser: item kinds, contact kinds, login
 * and trainer states, user kinds and the sort orders for user lists. Code that stores or compares
 * these values depends on the numbers shown, not on the order in which the members are declared.
 */
using System;
using System.Data.SqlClient;
using Veldabex.BizObjects.DataAccess;
using Veldabex.ConfigurationSections;
using static Veldabex.BizObjects.BOTraining;
using Microsoft.Graph;


namespace Veldabex.BizObjects
{
  /// <summary>
  /// Zusammenfassende Beschreibung für User.
  /// </summary>
  public partial class BOUser : IApiUserData
  {
    public enum ItemType
    {
      Theme = 1,
      Link = 2,
      All = 100
    }
    public enum ContactType
    {
      business = 1,
      personal = 2,
    }
    public enum UserLoginStatus
    {
      Offline = 0,
      Online = 1,
      Unknown = 2,
    }
    public enum UserTrainerStatus
    {
      IsNotTrainer = 0,
      IsTrainer = 1,
      Unknown = 2,
    }
    public enum UserType
    {
      Normal = 0,
      System = 1,
      ArchiveCopy = 2
    }
    /// <summary>
    /// Each ascending order has an even value and its descending twin the next odd value, e.g.
    /// EmailAsc 6 and EmailDesc 7, covering 0 to 37. The members are not declared in numeric order,
    /// so the numbers, not the positions, define the pairs. Undef is -1, outside that range.
    /// </summary>
    [Serializable]
    public enum SortSpec
    {
      Undef = -1,
      LastNameAsc = 0,
      LastNameDesc = 1,
      FirstNameAsc = 2,
      FirstNameDesc = 3,
      CodeNameAsc = 4,
      CodeNameDesc = 5,
      RoleIdAsc = 10,
      RoleIdDesc = 11,
      UserBlockedAsc = 12,
      UserBlockedDesc = 13,
      EmailAsc = 6,
      EmailDesc = 7,
      StatusCodeAsc = 8,
      StatusCodeDesc = 9,
      DivisionAsc = 14,
      DivisionDesc = 15,
      AreaAsc = 16,
      AreaDesc = 17,
      TelephoneNumberAsc = 18,
      TelephoneNumberDesc = 19,
      AccountExpiresOnAsc = 20,
      AccountExpiresOnDesc = 21,
      TrainingTitleAsc = 22,
      TrainingTitleDesc = 23,
      StatusDateAsc = 24,
      StatusDateDesc = 25,
      OfficeAsc = 26,
      OfficeDesc = 27,
      MandatorAsc = 28,
      MandatorDesc = 29,
      Data1Asc = 30,
      Data1Desc = 31,
      RegNumberAsc = 32,
      RegNumberDesc = 33,
      QualificationPeriodStartAsc = 34,
      QualificationPeriodStartDesc = 35,
      TagAsc = 36,
      TagDesc = 37
    }
  }
}
