/*
 * Tests the queue behind ShowNotification. Calls made through IShowNotification become panel Info
 * values, queued in call order. An exact duplicate of an entry already queued is skipped, and the
 * entry at the head keeps blocking its duplicate until DequeueAndDrop removes it.
 */
using System.IO;
using Codice.CM.Common;
using PlasticFs.Gui;
using Xunit;

namespace PlasticFs.Tests
{
    public class ShowNotificationQueueTests
    {
        [Fact]
        public void NotificationsComeInOrderAndAQueuedDuplicateIsSkipped()
        {
            ShowNotification showNotification = new ShowNotification();
            IShowNotification notify = showNotification;
            ShowNotification.NotificationQueue queue = showNotification.GetNotificationQueue();
            string clientPath = Path.Combine(Path.GetTempPath(), "wk");
            WorkspaceInfo wkInfo = new WorkspaceInfo("wk", clientPath);

            notify.ShowError("title", "message");
            // The workspace path /src/a.cs reaches the panel as a full path under the workspace's
            // client path.
            notify.ShowLockedItemNotification(wkInfo, "/src/a.cs", "jane");
            // This equals the first error, which is still queued, so it is skipped and three
            // entries remain.
            notify.ShowError("title", "message");
            notify.ShowOutOfSpaceNotification(wkInfo, "/src/b.cs");

            Assert.Equal(new GenericNotificationPanel.Info(
                GenericNotificationPanel.Info.Icon.Error, "title", "message"), TakeHead(queue));
            Assert.Equal(new LockedItemNotificationPanel.Info(
                Path.Combine(clientPath, "src", "a.cs"), "jane"), TakeHead(queue));
            Assert.Equal(new OutOfDiskSpaceNotificationPanel.Info(
                Path.Combine(clientPath, "src", "b.cs")), TakeHead(queue));
            Assert.False(queue.TryPeek(out object _));
        }

        [Fact]
        public void TheShownNotificationBlocksItsDuplicateUntilDropped()
        {
            ShowNotification showNotification = new ShowNotification();
            IShowNotification notify = showNotification;
            ShowNotification.NotificationQueue queue = showNotification.GetNotificationQueue();

            notify.ShowInfo("title", "message");
            notify.ShowInfo("title", "message");
            // The second ShowInfo matched the head and was skipped, so one drop empties the queue.
            queue.DequeueAndDrop();
            Assert.False(queue.TryPeek(out object _));

            notify.ShowInfo("title", "message");
            Assert.True(queue.TryPeek(out object _));
        }

        /// <summary>
        /// Peeks before dropping, because DequeueAndDrop removes the head without returning it.
        /// </summary>
        static object TakeHead(ShowNotification.NotificationQueue queue)
        {
            object result;
            Assert.True(queue.TryPeek(out result));
            queue.DequeueAndDrop();
            return result;
        }
    }
}
