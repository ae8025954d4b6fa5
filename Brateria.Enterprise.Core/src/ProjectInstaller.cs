/*
 * An installer that install tooling finds through RunInstaller(true); it adds no install actions
 * and only disposes its component container.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace Brateria.Enterprise.Core
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // Nothing here assigns components, so the null check keeps Dispose from failing.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
        }
    }
}
