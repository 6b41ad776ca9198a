/*
 * Pairs a command path with a flag saying whether that command is secure; both values are fixed at
 * construction and only read afterwards.
 */
namespace GartaZo {
    public class APICommand {

        private string cmdPath;
        private bool isSecure;

        public string CmdPath {
            get {
                return cmdPath;
            }
        }

        public bool IsSecure {
            get {
                return isSecure;
            }
        }

        public APICommand(string cmdPath, bool isSecure) {
            this.cmdPath = cmdPath;
            this.isSecure = isSecure;
        }

    }
}
