using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElroLio.IIMClean;
using FENLAVIA.DAD;

namespace TechnicianHelperNet8
{
    /// <summary>
    /// Main window: the installed testers, the VIN the technician types, the pre-test and the
    /// device reset. The pre-test fills a VehicleQueryResult and shows it in PrintResults.
    /// </summary>
    public class Form1 : Form
    {
        private readonly DiagnosticRunner diagnosticRunner = new DiagnosticRunner();
        private ListBox listBoxTesters;
        private TextBox txtVIN;
        private Button buttonPreTest;
        private Button buttonReset;
        private Label labelStatus;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lists the installed testers, then runs the connectivity check.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            foreach (int id in diagnosticRunner.CollectAvailableIds())
            {
                listBoxTesters.Items.Add(TesterRegistry.Testers[id].Name);
            }
            try
            {
                await diagnosticRunner.RunAsync();
                ShowStatus();
            }
            catch (Exception ex)
            {
                labelStatus.Text = ex.Message;
            }
        }

        private void ShowStatus()
        {
            labelStatus.Text = diagnosticRunner.StatusText;
            labelStatus.ForeColor = diagnosticRunner.IsReady ? System.Drawing.Color.Black : System.Drawing.Color.Red;
            buttonPreTest.Enabled = buttonReset.Enabled = !diagnosticRunner.IsActive;
        }

        private void buttonPreTest_Click(object sender, EventArgs e)
        {
            try
            {
                VehicleQueryResult vehicleQueryResult = RunPreTest();
                labelStatus.Text = vehicleQueryResult.openResult ? string.Empty : "error, unable to open device";
                new PrintResults(vehicleQueryResult).Show();
            }
            catch (Exception ex)
            {
                labelStatus.Text = ex.Message;
            }
        }

        private void buttonReset_Click(object sender, EventArgs e)
        {
            try
            {
                diagnosticRunner.ResetIMClean();
                ShowStatus();
            }
            catch (Exception ex)
            {
                labelStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// Open, voltage, Initialize, then the VIN, the three trouble-code services and the monitor
        /// status, and Close. The voltage is read even when Initialize fails; nothing is read from
        /// the vehicle without a successful Initialize.
        /// </summary>
        internal VehicleQueryResult RunPreTest()
        {
            VehicleQueryResult vehicleQueryResult = new VehicleQueryResult();
            vehicleQueryResult.dateTime = DateTime.Now;
            vehicleQueryResult.userVin = txtVIN.Text;

            IMClean iMClean = new IMClean();
            vehicleQueryResult.openResult = iMClean.Open() == DT_Com_Result.Success;
            if (vehicleQueryResult.openResult)
            {
                DT_IGenericResponse<decimal> voltage = iMClean.GetVoltage();
                if (voltage.CommResult == DT_Com_Result.Success)
                {
                    vehicleQueryResult.voltage = voltage.Data;
                }
                vehicleQueryResult.initResult = iMClean.Initialize(null, null) == DT_Com_Result.Success;
                if (vehicleQueryResult.initResult)
                {
                    ObdPidDecoder decoder = new ObdPidDecoder();
                    vehicleQueryResult.protocol = iMClean.OBDProtocol;
                    vehicleQueryResult.vin = decoder.DecodeS09Pid02(ReadData(iMClean, 0x09, 0x02)).val;
                    vehicleQueryResult.activeDtcs = ReadDtcs(decoder.DecodeS03(ReadData(iMClean, 0x03, null)));
                    vehicleQueryResult.pendingDtcs = ReadDtcs(decoder.DecodeS07(ReadData(iMClean, 0x07, null)));
                    vehicleQueryResult.permanentDtcs = ReadDtcs(decoder.DecodeS0A(ReadData(iMClean, 0x0A, null)));
                    vehicleQueryResult.s01Pid01 = decoder.DecodeS01Pid01(ReadData(iMClean, 0x01, 0x01));
                    vehicleQueryResult.mil = vehicleQueryResult.s01Pid01.mil;
                    vehicleQueryResult.dtcCount = vehicleQueryResult.s01Pid01.dtcCount;
                }
            }
            iMClean.Close();
            return vehicleQueryResult;
        }

        /// <summary>
        /// The first module's reply without its leading service byte and, for a PID read, the PID
        /// byte, as the decoders expect it.
        /// </summary>
        private static byte[] ReadData(IMClean iMClean, byte mode, byte? pid)
        {
            DT_IMpr response = iMClean.GetModePID(mode, pid ?? 0);
            if (response == null || response.Data == null || response.Data.Length == 0 || response.Data[0].Data == null)
            {
                return new byte[0];
            }
            return response.Data[0].Data.Skip(pid.HasValue ? 2 : 1).ToArray();
        }

        private static List<string> ReadDtcs(ObdPidDecoder.ObdDtcList dtcList)
        {
            return dtcList.errCode == ObdPidDecoder.PidDecoderErrorCode.None ? dtcList.dtcs : null;
        }

        /// <summary>
        /// Tester list on the left, the VIN box and the two buttons on the right, the status line
        /// at the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            listBoxTesters = new ListBox();
            txtVIN = new TextBox();
            buttonPreTest = new Button();
            buttonReset = new Button();
            labelStatus = new Label();
            SuspendLayout();
            // 
            // listBoxTesters
            // 
            listBoxTesters.Location = new Point(12, 12);
            listBoxTesters.Name = "listBoxTesters";
            listBoxTesters.Size = new Size(260, 94);
            listBoxTesters.TabIndex = 0;
            // 
            // txtVIN
            // 
            txtVIN.Location = new Point(284, 12);
            txtVIN.MaxLength = 17;
            txtVIN.Name = "txtVIN";
            txtVIN.Size = new Size(200, 23);
            txtVIN.TabIndex = 1;
            // 
            // buttonPreTest
            // 
            buttonPreTest.Location = new Point(284, 44);
            buttonPreTest.Name = "buttonPreTest";
            buttonPreTest.Size = new Size(200, 27);
            buttonPreTest.TabIndex = 2;
            buttonPreTest.Text = "Run Pre-test";
            buttonPreTest.Click += buttonPreTest_Click;
            // 
            // buttonReset
            // 
            buttonReset.Location = new Point(284, 79);
            buttonReset.Name = "buttonReset";
            buttonReset.Size = new Size(200, 27);
            buttonReset.TabIndex = 3;
            buttonReset.Text = "Reset IMClean";
            buttonReset.Click += buttonReset_Click;
            // 
            // labelStatus
            // 
            labelStatus.Location = new Point(12, 118);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new Size(472, 23);
            labelStatus.TabIndex = 4;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(496, 150);
            Controls.Add(listBoxTesters);
            Controls.Add(txtVIN);
            Controls.Add(buttonPreTest);
            Controls.Add(buttonReset);
            Controls.Add(labelStatus);
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Technician Helper";
            Load += Form1_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
