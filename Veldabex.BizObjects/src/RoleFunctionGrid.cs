/*
 * Builds an access matrix of roles against functions from the first table of a DataSet and answers
 * whether a role holds a right for a function. Rows are read by position: the first row holds role
 * IDs, the second their shortcuts, and each further row one function with an access flag per role.
 * Lookups use string keys of the form roleID.functionID, and shortcut lookups first map the
 * shortcut to a function ID.
 */
using System;
using System.Collections;
using System.Data;

namespace Veldabex.BizObjects
{
  /// <summary>
  /// Diese Klasse wird benutzt, um die ACCESS-Rechte für Ein Role für ein VeldabexMobileTrainer Function zu erhalten
  /// </summary>
  public class RoleFunctionGrid
  {
    /// <summary>
    /// Rechteinformation, bezieht sich auf ein Function ein VeldabexMobileTrainer
    /// </summary>
    private Hashtable m_rData;
    private Hashtable m_rFunctionShortcutToID;
    public Hashtable m_rFunctionIDToDescription;
    public Hashtable m_rRoleIDToShortcut;
    public Hashtable m_rRoleShortcutToID;

    /// <summary>
    /// Konstruktor
    /// durchsucht das DataSet und trägt die gefundenen Informatoinen  relevant ein
    /// </summary>
    public RoleFunctionGrid(DataSet rDataSet)
    {
      int iRowCounter, iCounter, iInputData, iRoleID = 0, iFunctionID = 0;
      string strFuncShortcut = null;
      string strFuncDescription = null;
      int[] pAx = null;
      m_rData = new Hashtable();
      m_rFunctionShortcutToID = new Hashtable();
      m_rFunctionIDToDescription = new Hashtable();
      m_rRoleIDToShortcut = new Hashtable();
      m_rRoleShortcutToID = new Hashtable();
      // The first three columns of every row hold function description, shortcut and ID, so role
      // columns start at index 3, and the query must produce exactly this layout.
      const int INITIAL_OFFSET = 3; // muss in der Query gleich sein. (kurz und schmerzlos)
      iRowCounter = 0;
      foreach (DataRow r in rDataSet.Tables[0].Rows)
      {
        switch (iRowCounter)
        {
          // In the header row each cell from index 3 on is parsed as a role ID and stored at the
          // same index in pAx, so pAx maps a column position to its role; a non-integer cell makes
          // Int32.Parse throw.
          case 0:
            pAx = new int[r.ItemArray.Length];
            iCounter = 0;
            foreach (Object o in r.ItemArray)
            {
              if (iCounter >= INITIAL_OFFSET)
              {
                iRoleID = Int32.Parse(o.ToString());
                pAx[iCounter] = iRoleID;
              }
              iCounter++;
            }
            break;
          // Hashtable.Add throws if a role ID or a role shortcut appears twice.
          case 1:
            for (int i = INITIAL_OFFSET; i < pAx.Length; i++)
            {
              m_rRoleIDToShortcut.Add(pAx[i], r.ItemArray[i].ToString());
              m_rRoleShortcutToID.Add(r.ItemArray[i].ToString(), pAx[i]);
            }
            break;
          default:
            {
              var iToggle = 0;
              // Fortlauf der Elem  tunnel.fun_description,tunnel.fun_shortcut,tunnel.fun_id,afs.* 
              foreach (var objMember in r.ItemArray)
              {
                switch (iToggle)
                {
                  case 0: // Description
                    strFuncDescription = objMember.ToString();
                    break;
                  case 1: // Shortcut
                    strFuncShortcut = objMember.ToString();
                    break;
                  case 2: //ID
                    iFunctionID = Int32.Parse(objMember.ToString());
                    // Description and shortcut must come before the ID column, because both
                    // mappings are added when the ID is reached; a repeated shortcut or function
                    // ID throws.
                    m_rFunctionShortcutToID.Add(strFuncShortcut, iFunctionID);
                    m_rFunctionIDToDescription.Add(iFunctionID, strFuncDescription);
                    break;
                  default:
                    {
                      iInputData = Int32.Parse(objMember.ToString());
                      // For example, role 5 in column 3 holding 1 for function 12 stores key
                      // "5.12" with value 1.
                      m_rData.Add(pAx[iToggle].ToString() + "." + iFunctionID.ToString(), iInputData);
                    }
                    break;
                }
                iToggle++;
              }
            }
            break;
        }
        iRowCounter++;
      }
    }
    /// <summary>
    /// gibt zurück welches ACCESS-Recht ein Role zu einem Function hat.
    /// </summary>
    /// <param name="iRoleID">Role</param>
    /// <param name="iFunctionID">Function</param>
    public bool GetRightByRoleIDAndFunctionID(int iRoleID, int iFunctionID)
    {
      // A missing key gives false; otherwise only a stored value of exactly 1 counts as granted.
      if (m_rData[iRoleID.ToString() + "." + iFunctionID.ToString()] == null)
        return false;
      return ((int)m_rData[iRoleID.ToString() + "." + iFunctionID.ToString()] == 1) ? true : false;
    }

    public bool GetRightByRoleIDAndFunctionShortcut(int role_id, string shortcut)
    {
      return GetRightByRoleIDAndFunctionID(role_id, FunctionId(shortcut));
    }

    /// <summary>
    /// An unknown shortcut gives -1, which the shortcut-based check then uses as the function ID.
    /// </summary>
    public int FunctionId(string shortcut)
    {
      if (!m_rFunctionShortcutToID.Contains(shortcut))
        return -1;
      else
        return (int)m_rFunctionShortcutToID[shortcut];
    }
  }
}
