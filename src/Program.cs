using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ScanToHashFiles
{
    internal class Program
    {
        /// <summary>
        /// A file outside folderPath keeps its full path, with any leading separators trimmed.
        /// </summary>
        private static string FormatFilePath(string filePath, string folderPath)
        {
            // Loại bỏ phần folderPath khỏi đầu filePath
            string relativePath = (filePath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase)
                ? filePath.Substring(folderPath.Length)
                : filePath).TrimStart(Path.DirectorySeparatorChar);

            // Tách các phần của đường dẫn
            string[] parts = relativePath.Split(Path.DirectorySeparatorChar);

            // With three or more segments the parts are recombined, so e.g. "a\b\c\d.txt" comes
            // back as "a\b\c\d.txt" again; a path of one or two segments is returned as is.
            if (parts.Length >= 3)
            {
                // Ghép 2 cấp đầu với phần còn lại
                return Path.Combine(parts[0], parts[1], Path.Combine(parts.Skip(2).ToArray()));
            }

            return relativePath; // Nếu không đủ cấp thì trả lại đường dẫn tương đối
        }

        private static string GetSHA1HashFromFile(string fileName)
        {
            using (FileStream fs = File.OpenRead(fileName))
            {
                using (SHA1 sha1 = SHA1.Create())
                {
                    byte[] hashBytes = sha1.ComputeHash(fs);
                    // Produces 40 lowercase hex characters with no dashes, e.g. bytes 0A 1B become
                    // "0a1b".
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
                }
            }
        }

        private static void Main(string[] args)
        {
            // Hiển thị tiêu đề
            Console.WriteLine("Cuu Chau 9Dragons Server");
            Console.WriteLine("Scan And Hash Files | Write by Tran Minh Duc");

            if (args.Length == 0)
            {
                return;
            }

            // Kiểm tra thư mục nhập vào có hợp lệ hay không
            Console.WriteLine("Caculating....");
            // Quotes are stripped from both ends before the existence check; a missing folder
            // skips the scan but still runs the countdown.
            string folderPath = args[0]?.Trim('"');
            if (Directory.Exists(folderPath))
            {
                ScanAndHashFiles(folderPath);
                Console.WriteLine("Done....");
            }

            // Đếm ngược 3 giây trước khi đóng chương trình
            for (int i = 3; i > 0; i--)
            {
                Console.WriteLine($"Closing the program in {i} seconds...");
                Thread.Sleep(1000);
            }
            Environment.Exit(0);
        }

        private static void SaveToHashFile(string content)
        {
            // The list is written beside the executable, not inside the scanned folder, and
            // replaces any earlier list.
            string hashFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConsistencyInfo.hash");
            try
            {
                File.WriteAllText(hashFile, content);
            }
            catch (Exception ex)
            {
                // A write failure is only printed, so "Done...." still appears afterwards.
                Console.WriteLine("Error saving file: " + ex.Message);
            }
        }

        private static void ScanAndHashFiles(string folderPath)
        {
            StringBuilder hashList = new StringBuilder();

            // Lấy danh sách các file trong thư mục và thư mục con
            string[] files = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);

            foreach (string file in files)
            {
                // Bỏ qua các file có đuôi .rar, .zip hoặc .bak
                string extension = Path.GetExtension(file).ToLower();
                // The lowercased extension makes ".ZIP" or ".Bak" skipped too; files with no
                // extension are hashed.
                if (extension == ".rar" || extension == ".zip" || extension == ".bak")
                {
                    continue;
                }

                // Tính toán mã hash của file
                string hash;
                try
                {
                    hash = GetSHA1HashFromFile(file);
                }
                catch (Exception ex)
                {
                    // A file that is locked or can't be read is printed and left out of the list.
                    Console.WriteLine("Error reading file: " + ex.Message);
                    continue;
                }

                // Chuyển đổi đường dẫn file
                string formattedPath = FormatFilePath(file, folderPath);

                // Thêm thông tin vào danh sách hash
                hashList.AppendLine(hash + "\t" + formattedPath);
            }

            // The file is written even when nothing was hashed, leaving it empty.
            SaveToHashFile(hashList.ToString());
        }
    }
}
