/*
 * Wraps an ActivityContainer and its Rulesflow as a Telerik diagram node view model. Position
 * reads from and writes to the activity's design coordinates, so the diagram and the stored
 * activity stay in step. Name, SettingsName and Opacity are read live from the activity. They are
 * announced to the view again only when RefreshView is called.
 */
using Brateria.Enterprise.Core.Settings;
using System;
using System.Windows;
using Telerik.Windows.Controls.Diagrams.Extensions.ViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow
{
    public class RuleNodeBase : NodeViewModelBase
    {
        public RuleNodeBase(ActivityContainer activity, Rulesflow flow) : base()
        {
            Activity = activity;
            Flow = flow;
            // Seeds the cached point from the stored design coordinates; the Position getter
            // reloads it the same way on every read.
            _position = new Point(activity.DesignPositionX, activity.DesignPositionY);
        }

        public ActivityContainer Activity { get; set; }
        public Rulesflow Flow { get; set; }

        public Guid Id { get { return Activity.Id; } }

        // Store this locally as the position might be updated immediately after Drag / Drop operation starts
        Point _position;
        public Point Position
        {
            get
            {
                _position.X = Activity.DesignPositionX;
                _position.Y = Activity.DesignPositionY;
                return _position;
            }
            set
            {
                _position = value;
                Activity.DesignPositionX = value.X;
                Activity.DesignPositionY = value.Y;
                OnPropertyChanged("Position");
            }
        }

        public string Name { get { return Activity.Name; } }
        public string SettingsName { get { return Activity.SettingsName; } }
        public double Opacity
        {
            get
            {
                // Opacity is full only when the settings are missing or not default and, if they
                // are RuleSettings, enabled. Default settings or a disabled rule give 0.25. Null
                // settings give 1, because the cast then yields null.
                if (Activity.ActivitySettings == null || !Activity.ActivitySettings.IsDefault)
                {
                    var rule = Activity.ActivitySettings as RuleSettings;
                    if (rule == null || rule.Enabled)
                    {
                        return 1;
                    }
                }
                return 0.25;
            }
        }
        internal void RefreshView()
        {
            OnPropertyChanged("Name");
            OnPropertyChanged("SettingsName");
            OnPropertyChanged("Opacity");
        }
        public override string ToString()
        {
            return Name + Environment.NewLine + SettingsName;
        }
    }
}
