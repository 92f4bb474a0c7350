/*
 * Checks the file-backed store that TempFolder hands out. Reading an absent file gives an empty
 * string, and Write and append streams change the contents. Move onto a taken name numbers the new
 * name instead of overwriting, and a store still answers after Delete and a failed open. All work
 * happens inside a disposable temporary folder, with paths from tmp.Paths and stores from
 * tmp.Stores.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class DataStoreTests
    {
        [Fact]
        public void WritesReadsStreamsMovesAndDeletes()
        {
            using (var tmp = new TempFolder())
            using (var store = tmp.Stores.Data("a.txt"))
            {
                Assert.Equal("", store.Read());
                Assert.True(store.Write("one"));
                Assert.Equal("one", store.Read());
                using (var stream = store.GetStream(FileMode.Append, FileAccess.Write))
                {
                    stream.Write(Encoding.UTF8.GetBytes(" more"));
                }
                // A second store on the same name sees the appended bytes, so they reached the
                // file.
                Assert.Equal("one more", tmp.Stores.Data("a.txt").Read());

                tmp.Stores.Data("b.txt").Write("two");
                Assert.True(store.Move("b.txt"));
                // b.txt is taken, so the move lands on b.1.txt and the store's FullPath follows
                // the file.
                Assert.Equal(Path.Combine(Path.GetDirectoryName(store.FullPath), "b.1.txt"), store.FullPath);
                Assert.Equal("one more", store.Read());
                Assert.Equal("two", tmp.Stores.Data("b.txt").Read());
                Assert.False(tmp.Stores.Exists(tmp.Paths.Data("a.txt")));

                store.Delete();
                Assert.False(store.Exists());
                // A stream that does not open leaves the store free for the next caller.
                Assert.Throws<FileNotFoundException>(() => store.GetStream(FileMode.Open));
                // Run on another thread with a time limit, so a store left held fails the test
                // instead of hanging it.
                Assert.True(Task.Run(() => store.Exists()).Wait(TimeSpan.FromSeconds(5)));
            }
        }

        [Fact]
        public void MoveNumbersOnlyTheFileName()
        {
            using (var tmp = new TempFolder())
            using (var store = tmp.Stores.Data("a.txt"))
            {
                store.Write("one");
                tmp.Stores.Data(Path.Combine("d.txt", "b.txt")).Write("two");
                tmp.Stores.Data("c").Write("three");

                // The number goes before the extension, or at the end when there is none: c
                // becomes c.1, and in d.txt/b.txt only b.txt is numbered, not the folder's name.
                Assert.True(store.Move("c"));
                Assert.Equal(tmp.Paths.Data("c.1"), store.FullPath);
                Assert.True(store.Move(Path.Combine("d.txt", "b.txt")));
                Assert.Equal(tmp.Paths.Data(Path.Combine("d.txt", "b.1.txt")), store.FullPath);
                Assert.Equal("one", store.Read());
            }
        }
    }
}
