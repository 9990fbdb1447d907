namespace My
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "8.0.0.0")]
    internal static class MyProject
    {
        private static readonly MyApplication _application = new MyApplication();
        private static readonly MyComputer _computer = new MyComputer();

        internal static MyApplication Application
        {
            [System.Diagnostics.DebuggerHidden()]
            get { return _application; }
        }

        internal static MyComputer Computer
        {
            [System.Diagnostics.DebuggerHidden()]
            get { return _computer; }
        }
    }
}
