/*
 * Holds named forms as dictionaries of field values in static state, with a stack that selects
 * which form the overloads without a form name use. pushForm saves the current form and switches
 * to a new one; popForm restores the previous one, or sets null when the stack is empty.
 * getFormDict maps a null name to "default" and creates any missing form on first access, so every
 * reader and writer goes through it. Reading a missing field also stores a seed value in it, so
 * reads can add entries that keyExists then reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using UnityEngine;

[Serializable]
public class FormStateManager
{
	/// <summary>
	/// Names saved by pushForm, restored in reverse order by popForm.
	/// </summary>
	protected static Stack<string> forms = new Stack<string>();
	protected static string currForm = "default";
	
	/// <summary>
	/// Values are typed as object, but only getFormDict adds to this dictionary, always with a
	/// Dictionary&lt;string, object&gt;, which makes its cast hold.
	/// </summary>
	protected static Dictionary<string, object> formValues = new Dictionary<string, object>();

	public static string getCurrForm()
	{
		return currForm;
	}
	
	public static void pushForm(string formName)
	{
		forms.Push(currForm);
		currForm = formName;
	}
	
	public static string popForm()
	{
		// An empty stack leaves currForm null; later calls then use the "default" form through
		// getFormDict.
		if(forms.Count > 0)
			currForm = forms.Pop();
		else
			currForm = null;
		
		return currForm;
	}

	public static Dictionary<string, object> getFormDict()
	{
		return getFormDict(currForm);
	}
	
	/// <summary>
	/// A null name is redirected to "default", and an unknown name gets a new empty dictionary that
	/// is kept.
	/// </summary>
	public static Dictionary<string, object> getFormDict(string formName)
	{
		if(formName == null)
			return getFormDict("default");
		if(!formValues.ContainsKey(formName))
			formValues.Add(formName, new Dictionary<string, object>());		
		
		return (Dictionary<string, object>)formValues[formName];
	}

	public static bool keyExists(string key)
	{
		return keyExists(currForm, key);
	}
	public static bool keyExists(string formName, string key)
	{
		if (getFormDict(formName).ContainsKey(key))
		{
			return true;
		}
		return false;
	}
	
	public static object getFormValue(string formName, string fieldName)
	{
		// A missing field is stored as null, so reading it makes keyExists return true afterwards.
		var form = getFormDict(formName);
		
		if(!form.ContainsKey(fieldName))
			form.Add(fieldName, null);		
		
		return form[fieldName];
	}
	
	public static string getFormValueAsString(string formName, string fieldName)
	{
		var val = getFormValue(formName, fieldName);
		
		// Null reads as an empty string, while a stored value that is not a string comes back as
		// null from the as-cast.
		if(val == null)
			return "";
		
		return val as string;
	}
	
	public static float getFormValueAsFloat(string formName, string fieldName)
	{
		var form = getFormDict(formName);
		
		// A missing field is seeded with the string "0", so it parses to 0; a field holding null
		// reads as 0 too.
		if(!form.ContainsKey(fieldName))
			form.Add(fieldName, "0");
		var val = form[fieldName];
		if(val == null)
			return 0;
		try{
			// A stored string is parsed; a non-string value makes the cast throw
			// InvalidCastException, and the fallback then unboxes it as a float.
			return float.Parse((string)val);
		}
		catch(InvalidCastException){
			return (float)val;
		}
	}
	
	public static int getFormValueAsInt(string formName, string fieldName)
	{
		var form = getFormDict(formName);
		
		if(!form.ContainsKey(fieldName))
			form.Add(fieldName, "0");
		
		// Only string values are handled here; any other stored type makes the cast throw. A field
		// holding null reads as 0.
		if(form[fieldName] == null)
			return 0;
		return int.Parse((string)form[fieldName]);
	}
	
	public static Vector2 getFormValueAsVector2(string formName, string fieldName, Vector2 _default)
	{
		var form = getFormDict(formName);

		// The default is stored on first read, so later reads return it even if a different
		// default is passed.
		if (!form.ContainsKey(fieldName))
			form.Add(fieldName, _default);

		return (Vector2)form[fieldName];
	}

	public static object getFormValue(string fieldName)
	{
		return getFormValue(currForm, fieldName);
	}
	
	public static string getFormValueAsString(string fieldName)
	{
		return getFormValueAsString(currForm, fieldName);
	}
	
	public static float getFormValueAsFloat(string fieldName)
	{
		return getFormValueAsFloat(currForm, fieldName);
	}
	
	public static int getFormValueAsInt(string fieldName)
	{
		return getFormValueAsInt(currForm, fieldName);
	}
	
	public static Vector2 getFormValueAsVector2(string fieldName, Vector2 _default)
	{
		return getFormValueAsVector2(currForm, fieldName, _default);
	}
	public static void setFormValue(string formName, string fieldName, object val)
	{
		// The indexer adds the field or overwrites it.
		getFormDict(formName)[fieldName] = val;
	}
	
	public static void setFormValue(string fieldName, object val)
	{
		setFormValue(currForm, fieldName, val);
	}
	
	public static void setFormValue(string formName, string fieldName, string val)
	{
		getFormDict(formName)[fieldName] = val;
	}
	
	public static void setFormValue(string fieldName, string val)
	{
		setFormValue(currForm, fieldName, val);
	}
	
	public static void clearFormValue(string formName, string fieldName)
	{
		var form = getFormDict(formName);
		
		// Only the field is removed; the form itself stays.
		if(form.ContainsKey(fieldName))
			form.Remove(fieldName);
	}
	public static void clearFormValue(string fieldName)
	{
		clearFormValue(currForm, fieldName);
	}
	
	public static void resetFormValues(string formName)
	{
		// The whole form is dropped, and the next access to it recreates an empty one.
		if(formValues.ContainsKey(formName))
			formValues.Remove(formName);
	}
}
