/*
 * Drives ActiveSyncManager from standard input: Main initialises the runspace, passes each
 * non-empty line to Call and closes the runspace at end of input, printing any exception and going
 * on with the next line. Call binds the words after the method name to that method's in-parameters
 * through Parse, invokes the class's implementation by reflection, and hands the return value and
 * the out-parameters to Print, which recurses through arrays and VelnoVik structs.
 */
namespace VelnoVik
{
	using System;
	using System.Linq;
	using System.Reflection;

	// Does the part of the connector that loads ActiveSyncManager: one call of ActiveSyncManagerInterface
	// a line of standard input, "Method arg1 arg2 ...", and what it gives back printed.
	internal static class Program
	{
		private static void Main()
		{
			ActiveSyncManagerInterface manager = new ActiveSyncManager();
			Print("InitRunspace", manager.InitRunspace());
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				try
				{
					if (words.Length > 0)
					{
						Call(manager, words);
					}
				}
				catch (Exception e)
				{
					// Reflection wraps an exception thrown by the called method in a
					// TargetInvocationException, so the inner one carries that method's own
					// message.
					Console.WriteLine("{0}: {1}", words[0], (e.InnerException ?? e).Message);
				}
			}
			manager.CloseRunspace();
		}

		private static void Call(ActiveSyncManagerInterface aManager, string[] aWords)
		{
			MethodInfo method = typeof(ActiveSyncManagerInterface).GetMethod(aWords[0]);
			if (method == null)
			{
				throw new MissingMethodException("no such method");
			}
			ParameterInfo[] parameters = method.GetParameters();
			object[] args = new object[parameters.Length];
			int word = 1;
			// Out parameters take no word; Invoke writes their values back into args, where the
			// last loop reads them.
			foreach (ParameterInfo parameter in parameters.Where(p => !p.IsOut))
			{
				if (parameter.ParameterType == typeof(ActiveSyncPolicy))
				{
					// the remaining words, mField=value, over a default policy
					object policy = new ActiveSyncPolicy();
					// The policy is boxed first so that each FieldInfo.SetValue changes this one
					// copy rather than a fresh box per call. It takes all remaining words, e.g.
					// "mAllowCamera=false mMaxAttachmentSize=1024".
					for (; word < aWords.Length; word++)
					{
						string[] pair = aWords[word].Split(new[] { '=' }, 2);
						FieldInfo field = typeof(ActiveSyncPolicy).GetField(pair[0]);
						field.SetValue(policy, Parse(pair[1], field.FieldType));
					}
					args[parameter.Position] = policy;
				}
				else if (word < aWords.Length)
				{
					args[parameter.Position] = Parse(aWords[word++], parameter.ParameterType);
				}
				else
				{
					// -1 never equals aWords.Length, so too few words fail the check below. Too
					// many fail it too: "WipeDevice a b" ends at 2 of 3 words.
					word = -1;
				}
			}
			if (word != aWords.Length)
			{
				throw new ArgumentException("expects " + parameters.Count(p => !p.IsOut) + " arguments: " + method);
			}
			InterfaceMapping map = aManager.GetType().GetInterfaceMap(typeof(ActiveSyncManagerInterface));
			object result = map.TargetMethods[Array.IndexOf(map.InterfaceMethods, method)].Invoke(aManager, args);
			if (method.ReturnType != typeof(void))
			{
				Print(method.Name, result);
			}
			foreach (ParameterInfo parameter in parameters.Where(p => p.IsOut))
			{
				Print(parameter.Name, args[parameter.Position]);
			}
		}

		private static object Parse(string aWord, Type aType)
		{
			if (aWord == "null")
			{
				return null;
			}
			if (aType == typeof(string[]))
			{
				return aWord.Split(',');
			}
			return Convert.ChangeType(aWord, aType);
		}

		// structs field by field, arrays element by element; fields left null are not printed
		private static void Print(string aName, object aValue)
		{
			if (aValue is Array)
			{
				Console.WriteLine("{0}: {1} elements", aName, ((Array)aValue).Length);
				for (int i = 0; i < ((Array)aValue).Length; i++)
				{
					Print(aName + "[" + i + "]", ((Array)aValue).GetValue(i));
				}
			}
			else if (aValue != null && aValue.GetType().Namespace == typeof(Program).Namespace)
			{
				// Only VelnoVik types are expanded. Strings and numbers go to the last branch as
				// name = value, e.g. aOwnerAndDevices[0].mDevices[1].mDeviceID = x.
				Console.WriteLine("{0}: {1}", aName, aValue.GetType().Name);
				foreach (FieldInfo field in aValue.GetType().GetFields().Where(f => f.GetValue(aValue) != null))
				{
					Print(aName + "." + field.Name, field.GetValue(aValue));
				}
			}
			else
			{
				Console.WriteLine("{0} = {1}", aName, aValue ?? "null");
			}
		}
	}
}
