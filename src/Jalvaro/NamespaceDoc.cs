namespace Jalvaro
{
    /// <summary>
    /// Provides access to various core services provided by the shared library. These include 
    /// a flexible configuration system, status reporting system, logging system, 
    /// file management system, event handling system, and component management 
    /// system. With these systems a component will be managed within a hosting process such 
    /// that its configuration, status, and logging are managed by a singular process independent 
    /// of the executing component ultimately providing easy packaging with simple dependencies and 
    /// tools that help the developer to quickly troubleshoot issue.
    /// </summary>
    class NamespaceDoc
    {
    }
}
