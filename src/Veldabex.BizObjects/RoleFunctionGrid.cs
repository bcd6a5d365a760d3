using System;
using System.Data;

using System.Runtime.InteropServices;
using System.Linq;

namespace Veldabex.BizObjects {
  /// <summary>
  /// Access right matrix for roles and functions
  /// </summary>
  [ComVisible(true)]
  public class RoleFunctionGrid {
    /// <summary>
    /// Rights of the role related to the function
    /// Key role_id.function_id Value 1 when right allow
    /// </summary>
    private System.Collections.Hashtable m_rData;    
    /// <summary>
    /// Right shortcut to function id
    /// </summary>
    private System.Collections.Hashtable m_rFunctionShortcutToID;    
    /// <summary>
    /// function Id to function Description
    /// </summary>
    public System.Collections.Hashtable m_rFunctionIDToDescription;    
    /// <summary>
    /// role_id to role shortcut
    /// </summary>
    public System.Collections.Hashtable m_rRoleIDToShortcut;        
    /// <summary>
    /// Role shortcut to role id
    /// </summary>
    public System.Collections.Hashtable m_rRoleShortcutToID;                      

    /// <summary>
    /// Au moment de la constrtuion de la grille on init l'objet avec un dataSet
    /// </summary>
    /// <param name="rDataSet">Dataset contenant la matrice des droits pour l'affectation par le serveur</param>
    public RoleFunctionGrid(DataSet rDataSet) {
      string strFunctionShortcut = null;
      string strFunctionDescription = null;
      int[] tabRoleID = null;
      m_rData = new System.Collections.Hashtable();
      m_rFunctionShortcutToID = new System.Collections.Hashtable();
      m_rFunctionIDToDescription = new System.Collections.Hashtable();
      m_rRoleIDToShortcut = new System.Collections.Hashtable();
      m_rRoleShortcutToID = new System.Collections.Hashtable();

      // Columns 0 to 2 are fixed and role columns start at index 3. Row 0 holds role IDs, row 1
      // holds role shortcuts, and each later row holds one function.
      int nFixedColumn = 3;

      int i = 0;
      foreach (DataRow dr in rDataSet.Tables[0].Rows) {       //on parcourt les lignes des roles (function_id,function_shortcut,function_description,...role_id)
        switch (i) {
          case 0:
            // Sized to the full row so each role column keeps its index, and slots 0 to 2 stay 0.
            // Later rows must be no wider than this one.
            tabRoleID = new int[dr.ItemArray.Length];
            int j = 0;
            foreach (object obj in dr.ItemArray) {
              if (j >= nFixedColumn) {
                int nRoleId = int.Parse(obj.ToString());
                tabRoleID[j] = nRoleId;
              }
              j++;
            }
            break;
          case 1:   //on parcourt tous les id pour faire les correspondances shortcut <-> role_id
            for (int rg = nFixedColumn; rg < tabRoleID.Length; rg++) {
              // Hashtable.Add throws on a duplicate key, so each role ID and each role shortcut
              // must be unique.
              m_rRoleIDToShortcut.Add(tabRoleID[rg], dr.ItemArray[rg].ToString());
              m_rRoleShortcutToID.Add(dr.ItemArray[rg].ToString(), tabRoleID[rg]);
            }
            break;
          default:   //on parcourt la matrice des droits
            j = 0;
            int nFunctionID = 0;
            foreach (object obj in dr.ItemArray) {
              switch (j) {
                // Matrix rows are read in this column order: description, shortcut, then function
                // ID.
                case 0:       //premier identifiant
                  strFunctionDescription = obj.ToString();
                  break;
                case 1:       //deuxième identifiant
                  strFunctionShortcut = obj.ToString();
                  break;
                case 2:       //troisieme identifiant
                  nFunctionID = int.Parse(obj.ToString());
                  // A duplicate function shortcut or ID throws here. The ID column and every role
                  // cell must parse as int.
                  m_rFunctionShortcutToID.Add(strFunctionShortcut, nFunctionID);
                  m_rFunctionIDToDescription.Add(nFunctionID, strFunctionDescription);
                  break;
                default:
                  int nAuthorisation = int.Parse(obj.ToString());
                  //Add les coordonnées role e fonction dans une matrice
                  m_rData.Add(tabRoleID[j].ToString() + "." + nFunctionID.ToString(), nAuthorisation);
                  break;
              }
              j++;
            }
            break;
        }
        i++;
      }
    }

    public bool GetRightByRoleIDAndFunctionID(int iRoleID, int iFunctionID) {
      // A missing entry denies the right. Only a stored value of exactly 1 grants it.
      if (m_rData[iRoleID.ToString() + "." + iFunctionID.ToString()] == null)
        return false;
      return ((int)m_rData[iRoleID.ToString() + "." + iFunctionID.ToString()] == 1);
    }

    public bool GetRightByRoleIDAndFunctionShortcut(int role_id, string shortcut) {
      // An unknown shortcut becomes -1 and is looked up as such. Unless some function has ID -1,
      // this denies.
      return GetRightByRoleIDAndFunctionID(role_id, FunctionId(shortcut));
    }

    public int FunctionId(string shortcut) {
      if (!m_rFunctionShortcutToID.Contains(shortcut))
        return -1;
      return (int)m_rFunctionShortcutToID[shortcut];
    }
  }
}
