/*
 * Holds a user's ID with the password question and answer read from the first row of a DataTable,
 * and checks a given answer against the stored one without regard to case.
 */
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.DataAccess;

namespace Veldabex.BizObjects
{
  public class UserQandA
  {
    public UserQandA(DataTable dt)
    {
      if (dt != null && dt.Rows.Count > 0)
      {
        try
        {
          UserId = (int)dt.Rows[0]["intUserCn"];
        }
        catch { }
        // A failing cast is swallowed, so a missing column or DBNull leaves the value unset; if
        // Question fails, Answer stays unset as well.
        try
        {
          Question = (string)dt.Rows[0]["PasswordQuestion"];
          Answer = (string)dt.Rows[0]["PasswordAnswer"];
        }
        catch { }
      }
    }

    public int? UserId { get; set; }
    public string Question { get; set; }
    public string Answer { get; set; }

    public bool HasQandA
    {
      get
      {
        if (string.IsNullOrWhiteSpace(Question))
        {
          return false;
        }

        if (string.IsNullOrWhiteSpace(Answer))
        {
          return false;
        }
        return true;
      }
    }

    public bool CheckAnswer(string givenAnswer)
    {
      if (!HasQandA)
      {
        return false;
      }
      // givenAnswer must not be null, since it is lowered before the comparison.
      return Answer.ToLower().Equals(givenAnswer.ToLower());
    }
  }
}
