using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ElroLio.IIMClean;
using FENLAVIA.DAD;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The admin window as IMClean opens it: HasAdmin from the registry and the values written into
/// returned PID data.
/// </summary>
public class RandomizerFormTests
{
    private const string SessionKey = @"SOFTWARE\Wow6432Node\Drew Technologies\J25334.MT20.GUI.Drew.IMClean";

    private static T Field<T>(RandomizerForm form, string name)
    {
        return (T)typeof(RandomizerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    [Fact]
    public void HasAdminIsReadFromTheDebugLogValueOnceAppDirectoryNamesAFile()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SessionKey))
            {
                key.SetValue("AppDirectory", typeof(RandomizerFormTests).Assembly.Location);
                key.SetValue("IMClean_PortName_DUT_Debug_Log", ConstantProvider.Next(1) + 1, RegistryValueKind.DWord);
            }
            Assert.True(new J2534Session().HasAdmin);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SessionKey))
            {
                key.SetValue("IMClean_PortName_DUT_Debug_Log", ConstantProvider.Next(1), RegistryValueKind.DWord);
            }
            Assert.False(new J2534Session().HasAdmin);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(SessionKey, false);
        }
    }

    /// <summary>
    /// InitializeComponent needs sizes and styles that only the hidden constants give (the
    /// stand-in's values are refused by Windows Forms), so the form is made without it and only
    /// the controls that OnCommProgress reads are created.
    /// </summary>
    private static RandomizerForm FormWithoutLayout()
    {
        RandomizerForm form = (RandomizerForm)FormatterServices.GetUninitializedObject(typeof(RandomizerForm));
        foreach (string name in new[] { "checkBox1", "checkBox2", "checkBox3" })
        {
            typeof(RandomizerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new CheckBox());
        }
        foreach (string name in new[] { "numericUpDown1", "numericUpDown2", "numericUpDown3" })
        {
            typeof(RandomizerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new NumericUpDown { Maximum = 255 });
        }
        return form;
    }

    [Fact]
    public void ManualModeWritesTheSpinnerValuesIntoTheChosenPid()
    {
        RandomizerForm form = FormWithoutLayout();
        Field<NumericUpDown>(form, "numericUpDown1").Value = 200;
        Field<NumericUpDown>(form, "numericUpDown2").Value = 100;
        EcuData data = new EcuData { PID = (byte)Field<NumericUpDown>(form, "numericUpDown3").Value };
        data.DataBytes.AddRange(new byte[ConstantProvider.Next(3) + 1]);
        EcuResultSource response = new EcuResultSource { CommResult = DT_Com_Result.Success, Data = new DT_IECUData[ConstantProvider.Next(1) + 1] };
        response.Data[ConstantProvider.Next(1)] = data;

        form.OnCommProgress(response);
        Assert.Equal(new byte[ConstantProvider.Next(3) + 1], data.DataBytes.ToArray());

        Field<CheckBox>(form, "checkBox3").Checked = true;
        form.OnCommProgress(response);
        Assert.Equal(200, data.DataBytes[ConstantProvider.Next(1)]);
        Assert.Equal(100, data.DataBytes[ConstantProvider.Next(3)]);
    }

    [Fact]
    public void UploadReadsAFileThatAWriterHoldsOpen()
    {
        string path = Path.GetTempFileName();
        try
        {
            using (StreamWriter log = new StreamWriter(path))
            {
                log.Write("log");
                log.Flush();
                StringBuilder body = new StringBuilder();
                using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateDictionaryWriter(XmlWriter.Create(body)))
                {
                    new FileBodyWriter(path).WriteBodyContents(writer);
                }
                Assert.EndsWith("<Body>" + Convert.ToBase64String(Encoding.ASCII.GetBytes("log")) + "</Body>", body.ToString());
            }
        }
        finally
        {
            File.Delete(path);
        }
    }
}
