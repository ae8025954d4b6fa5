using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// A ContentControl that supports TemplateSelectorProperty
    /// </summary>
    public class ContentControlEx: ContentControl
    {
        /// <summary>
        /// Control TemplateSelector property
        /// </summary>
        public static readonly DependencyProperty TemplateSelectorProperty =
            DependencyProperty.Register("TemplateSelector", typeof(DataTemplateSelector), typeof(ContentControlEx), new PropertyMetadata(null));

        /// <summary>
        /// Gets the control template selector
        /// </summary>
        public DataTemplateSelector TemplateSelector
        {
            get
            {
                return (DataTemplateSelector)GetValue(TemplateSelectorProperty);
            }
            set
            {
                SetValue(TemplateSelectorProperty, value);
            }
        }

        /// <summary>
        /// Called when the content is changed
        /// </summary>
        /// <param name="oldContent">The old content</param>
        /// <param name="newContent">The new content</param>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            if (TemplateSelector != null)
            {
                // The template is chosen only when the content changes. Setting TemplateSelector
                // later has no effect until the next change. While the selector is null,
                // ContentTemplate is left as it was.
                ContentTemplate = TemplateSelector.SelectTemplate(newContent, this);
            }
        }
    }
}
