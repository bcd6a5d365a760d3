using System;
using System.Web;
using System.Data.SqlClient;

using Veldabex.ConfigurationSections;
using Veldabex.DataAccess;

namespace Veldabex.Scorm
{
	/// <summary>
	/// Describes one SCORM data model element: its full dotted name, array index, access flags,
	/// scope and type. The constructor stores every value as given, without checks.
	/// </summary>
	internal class ScormVariable
	{
		//nomi delle funzioni speciali:
		//Ritorna il valore delle sotto variabili
		internal const string CHILDREN = "_children";
		//Ritorna il numero di ripetizioni dell'array se applicabile
		internal const string COUNT = "_count"; 
		/// <summary>
		/// IsKeyWord matches these keywords only against the last token of the name.
		/// </summary>
		internal const string VERSION = "_version";

		//Variabili che gestiscono un comportamento particolare:
		//Cf: identificativo utente
		internal const string CMI_STUDENTID = "cmi.core.student_id";
		internal const string CMI_STUDENTNAME = "cmi.core.student_name";
		//semaforo
		internal const string CMI_LESSONSTATUS = "cmi.core.lesson_status";
		internal const string CMI_COMMENTS = "cmi.comments";
		//navigabilità
		internal const string CMI_INS_NAV_REQUESTVALID_PREVIOUS = "cmi.ins.nav.request_valid.previous";
		internal const string CMI_INS_NAV_REQUESTVALID_CONTINUE = "cmi.ins.nav.request_valid.continue";
		internal const string CMI_INS_NAV_REQUESTVALID_CHOICE = "cmi.ins.nav.request_valid.choice";
		//posizione corrente nella struttura del tema
		internal const string CMI_INS_SCO_POSITION = "cmi.ins.sco_position";
		//valore del campo sco_count del tema corrente
		internal const string CMI_INS_SCO_COUNT = "cmi.ins.sco_count";

		private string _strName = null;
		private int _iArray = -1;
		private bool _bAllowEmpty = true;
		private bool _bAllowRead = false;
		private bool _bAllowWrite = false;
		private bool _bScopeIsTheme = false;
		private ScormType _oType = null;
		private string _strInitValue = null;
		private Guid _guidID = Guid.Empty;
		private Guid _guidLOM=Guid.Empty;

		internal ScormVariable(
			ScormType oType,
			string strName,
			Guid guidID,
			int iArray,
			bool bAllowEmpty,
			bool bAllowRead,
			bool bAllowWrite,
			bool bScopeIsTheme,
			Guid guidLOM,
			string strInitValue)
		{
			_oType = oType;
			_strName = strName;
			_guidID = guidID;
			_iArray = iArray;
			_bAllowEmpty = bAllowEmpty;
			_bAllowRead = bAllowRead;
			_bAllowWrite = bAllowWrite;
			_bScopeIsTheme = bScopeIsTheme;
			_guidLOM = guidLOM;

			_strInitValue = strInitValue;
		}


		//Identificativo della variabile
		internal Guid ID
		{
			get { return _guidID; }
		}

		// Restituisce il namespace se esiste, altrimenti 
		// una stringa vuota
		internal string NameSpace
		{
			get
			{
				// Drops the last token, then a trailing ".n" collection marker. For example,
				// "cmi.interactions.n.id" gives "cmi.interactions" and "cmi.core.lesson_status"
				// gives "cmi.core".
				int index = _strName.LastIndexOf(".");

				// Nessun dot => nessun name space
				if (index == -1)
					return string.Empty;

				// Recupero nome senza ultimo token
				string strTemp1 = _strName.Substring(0, index);

				// Controllo se non finisce per .n     ---> cioè una collezione .n-est
				int iDotNPos = -1;
				// iDotNPos stays -1, so the test below only checks that a dot remains; without it,
				// Substring(-1) would throw. Only a segment that is exactly ".n" is removed.
				int iDotNPos2 = strTemp1.LastIndexOf(".");
				index = iDotNPos2;

				if (iDotNPos != iDotNPos2 && strTemp1.Substring(index).Equals(".n"))
					strTemp1 = strTemp1.Substring(0, index);

				return strTemp1;
			}
		}

		// Controlla se il nome indica una funzione speciale
		internal bool IsKeyWord
		{
			// Only the last token is compared, so "cmi.interactions._count" counts as a keyword.
			get { return (VariableName.Equals(ScormVariable.CHILDREN) 
					|| VariableName.Equals(ScormVariable.COUNT) 
					|| VariableName.Equals(ScormVariable.VERSION)); }
		}

		// Controlla se la variabile può essere scritta
		internal void ValidateWrite()
		{
			if (!this.AllowWrite)
			{
				// Writing a keyword gives error 402; any other element without write access gives
				// 403.
				if (IsKeyWord)
				{
					throw ScormError.MakeException(402);
				}
				else
				{
					throw ScormError.MakeException(403);
				}
			}
		}

		// Controlla se la variabile può essere letta
		internal void ValidateRead()
		{
			if (!this.AllowRead)
			{
				throw ScormError.MakeException(404);
			}
		}

		// Restituisce il nome dell'ultemo campo
		internal string VariableName
		{
			get
			{
				// "cmi.core.lesson_status" gives "lesson_status"; a name without dots is returned
				// whole.
				int index = Name.LastIndexOf(".");

				// Nessun dot => nessun name space
				if (index == -1)
					return Name;

				return Name.Substring(index + 1);
			}
		}

		// Restituisce il nome completo della variabile ad es. 
		// "cmi.core.lesson_status"
		internal string Name
		{
			get { return _strName; }
		}

		// Restituisce il valore iniziale della variabile, se esiste,
		// altrimenti null
		internal string InitialValue
		{
			get { return _strInitValue; }
		}


		// Restituisce l'indice nell'array se è previsto, altrimenti -1
		// ho lasciato _Array come nome di proprietà per non cambiare altre porzioni di codice con la proprietà originale
		internal int Array
		{
			get {return _iArray;	}
		}


		internal bool AllowEmpty
		{
			get { return _bAllowEmpty; }
		}

		internal bool AllowRead
		{
			get { return _bAllowRead; }
		}

		internal bool AllowWrite
		{
			get { return _bAllowWrite; }
		}

		internal bool ScopeIsTheme
		{
			get { return _bScopeIsTheme; }
		}

		internal ScormType Type
		{
			get { return _oType; }
		}

		internal Guid LOMID
		{
			get { return _guidLOM; }
		}

	}
}
