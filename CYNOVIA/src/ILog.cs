/*
 * Logging contract where every message is tagged with a module and an object name. It offers plain
 * writes with an optional level, and error and warning writes that take either ready text or a
 * format string with arguments. Exception writes carry either an operation name, or a related
 * object, an action name and a flag for assertion exceptions.
 */
using System;

namespace CYNOVIA {
	// ==========================================================================
	/// <summary>
	/// Интерфейс для COM-объекта, выдающего информацию о своём состоянии для записи в журнал.
	/// </summary>
	public interface ILog {
		void Write (string module, string objectName, string text, LogLevel level);
		void Write (string module, string objectName, string format, params object[] args);
		void Write (string module, string objectName, string text);
		void WriteError (string module, string objectName, string format, params object[] args);
		void WriteError (string module, string objectName, string text);
		void WriteWarning (string module, string objectName, string format, params object[] args);
		void WriteWarning (string module, string objectName, string text);
		void WriteException (string module, Exception exc, string operationName);
		void WriteException (string module, Exception exc, string relatedObject, string relatedActionName, bool assertionExceptionsAreCritical);
	} // ILog
}
