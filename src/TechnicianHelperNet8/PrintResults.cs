/*
 * Builds an emissions pre-test report from a VehicleQueryResult as a MigraDoc document, renders it
 * to PDF in memory and shows it in a maximized, topmost PdfiumViewer window. The constructor
 * depends on a fixed order: InitializeComponent creates the viewer, GenerateMigraDocument fills
 * memStream, and only then is that stream loaded into the viewer. The report layout branches on
 * whether the device opened, whether communication with the vehicle succeeded, and, for a
 * successful query, on the diesel or non-diesel set of readiness monitors. Red text marks
 * failures, found trouble codes and incomplete monitors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PdfiumViewer;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using System.Windows.Forms.VisualStyles;

namespace TechnicianHelperNet8
{
    public class PrintResults : Form
    {
        /// <summary>
        /// Query results read by GenerateMigraDocument; assigned in the constructor before the
        /// report is built.
        /// </summary>
        private VehicleQueryResult vehicleQueryResult;
        private string pdfPath;
        /// <summary>
        /// Receives the rendered PDF; it is null until GenerateMigraDocument runs and is then read
        /// by PdfDocument.Load.
        /// </summary>
        private System.IO.Stream memStream;
        private IContainer components;
        /// <summary>
        /// Viewer control created in InitializeComponent that displays the loaded PDF.
        /// </summary>
        private PdfViewer pdfViewer1;

        public PrintResults(VehicleQueryResult vehicleQueryResult)
        {
            // Must run first so that pdfViewer1 exists when the document is assigned to it below.
            InitializeComponent();

            this.vehicleQueryResult = vehicleQueryResult;

            // Fills memStream from vehicleQueryResult, so it must follow the field assignment
            // above.
            GenerateMigraDocument();

            // Parses the in-memory PDF into the viewer; no file is written to disk.
            pdfViewer1.Document = PdfDocument.Load(memStream);
        }

        /// <summary>
        /// Lays out the report as MigraDoc paragraphs in a single Letter section, renders it to PDF
        /// and stores the bytes in memStream. Each report item is its own paragraph closed by a
        /// line break, and leading non-breaking spaces give the indent levels: two for headings,
        /// four for items and six for individual trouble codes.
        /// </summary>
        private void GenerateMigraDocument()
        {
            // dateTime is appended in its default string form, so its formatting follows that
            // type's ToString.
            string strTitle = "Vehicle Emissions Pre-test. Time Performed: " + vehicleQueryResult.dateTime;

            // Disclaimer lines, joined below into one paragraph; the lines that start with a tab
            // render indented under the note before them.
            List<string> headerText = new List<string>();
            headerText.Add("The data below constitutes an emissions pre-test report.");
            headerText.Add("This pretest was performed using a Drew Technologies IMClean test station.");
            headerText.Add("Please note: This pretest does note report any results to the state. This is not a valid emissions test.");
            headerText.Add("\tThis is not valid as evidence of performing an emissions test.");
            headerText.Add("\tCustomers are still required to perform a state qualified emissions test.");
            headerText.Add("\tUse this information only as an indicator of whether your vehicle will pass the OBD2 portion of the test.");

            // Create a new MigraDoc document
            Document document = new Document();
            // Changing the Normal style sets the default font for every paragraph in the document,
            // so later paragraphs only override colour, bold or underline.
            Style style = document.Styles["Normal"];
            style.Font.Name = "Times New Roman";
            style.Font.Size = 10;
            Section section = document.AddSection();
            section.PageSetup.PageFormat = PageFormat.Letter;
            // Plain numbers convert to MigraDoc points, so these are 16 pt margins; the right and
            // bottom margins keep the library defaults.
            section.PageSetup.LeftMargin = 16;
            section.PageSetup.TopMargin = 16;
            Paragraph paragraph = section.AddParagraph(strTitle);
            paragraph.Format.Font.Underline = Underline.Single;


            // One paragraph holds all the disclaimer lines, so the bottom border set below is
            // drawn once under the whole block rather than under each line.
            Paragraph headerParagraph = section.AddParagraph();
            foreach(string line in headerText)
            {
                headerParagraph.AddFormattedText(line);
                headerParagraph.AddLineBreak();
            }

            // A 1 pt red rule under the disclaimer separates it from the vehicle data.
            headerParagraph.Format.Borders.Bottom = new Border() { Width = "1pt", Color = Colors.Red };

            // Add Vehicle Summary
            Paragraph vehiclePara = section.AddParagraph();
            // Bold applies only to this heading paragraph; the status lines that follow are
            // separate paragraphs in regular weight.
            vehiclePara.Format.Font.Bold = true;
            vehiclePara.AddFormattedText("Vehicle Summary");
            vehiclePara.AddLineBreak();
            // openResult is checked before initResult, so when the device cannot be opened only
            // the error line is printed and every other query value is ignored.
            if (vehicleQueryResult.openResult == false)
            {
                Paragraph errorPara = section.AddParagraph();
                errorPara.Format.Font.Color = Colors.Red;
                errorPara.AddFormattedText("\u00A0\u00A0error, unable to open device");
                errorPara.AddLineBreak();
            }
            else if (vehicleQueryResult.initResult == false)
            {
                // Communication failed after the device opened: only the technician-entered VIN
                // and the voltage are printed, with no protocol, diagnostics or monitors.
                Paragraph initFailStatus = section.AddParagraph();
                initFailStatus.Format.Font.Color = Colors.Red;
                initFailStatus.AddFormattedText("\u00A0\u00A0Communication Status: Failure");
                initFailStatus.AddLineBreak();

                Paragraph vehicleElectronicVin = section.AddParagraph();
                vehicleElectronicVin.AddFormattedText("\u00A0\u00A0Electronic VIN: Vehicle Was Not Queried");
                vehicleElectronicVin.AddLineBreak();

                Paragraph vehicleTechVin = section.AddParagraph();
                // The technician VIN is red in this branch only; in the success branch it prints
                // in black below the electronic VIN.
                vehicleTechVin.Format.Font.Color = Colors.Red;
                vehicleTechVin.AddFormattedText("\u00A0\u00A0Technician Entered VIN: " + vehicleQueryResult.userVin);
                vehicleTechVin.AddLineBreak();

                Paragraph vehicleVoltage = section.AddParagraph();
                // voltage is interpolated with its default formatting and no unit is added.
                vehicleVoltage.AddFormattedText($"\u00A0\u00A0Vehicle Voltage: {vehicleQueryResult.voltage}");
                vehicleVoltage.AddLineBreak();
            }
            else
            {
                // Full report: communication status, both VINs, voltage and protocol, then trouble
                // codes and readiness monitors.
                Paragraph initPass = section.AddParagraph();
                initPass.AddFormattedText("\u00A0\u00A0Communication Status: OK");
                initPass.AddLineBreak();

                Paragraph vehicleElectronicVin = section.AddParagraph();
                vehicleElectronicVin.AddFormattedText("\u00A0\u00A0Electronic VIN: " + vehicleQueryResult.vin);
                vehicleElectronicVin.AddLineBreak();

                Paragraph vehicleTechVin = section.AddParagraph();
                vehicleTechVin.AddFormattedText("\u00A0\u00A0Technician Entered VIN: " + vehicleQueryResult.userVin);
                vehicleTechVin.AddLineBreak();

                Paragraph vehicleVoltage = section.AddParagraph();
                vehicleVoltage.AddFormattedText($"\u00A0\u00A0Vehicle Voltage: {vehicleQueryResult.voltage}");
                vehicleVoltage.AddLineBreak();

                Paragraph vehicleProtocol = section.AddParagraph();
                // The protocol line appears only in this success branch.
                vehicleProtocol.AddFormattedText("\u00A0\u00A0Vehicle Protocol: " + vehicleQueryResult.protocol);
                vehicleProtocol.AddLineBreak();

                // The leading line break leaves a blank line before the Diagnostics heading; the
                // Monitors heading below uses the same pattern.
                Paragraph dependentVehicleInfoTitle = section.AddParagraph();
                dependentVehicleInfoTitle.AddLineBreak();
                dependentVehicleInfoTitle.AddFormattedText("\u00A0\u00A0Diagnostics:");
                dependentVehicleInfoTitle.AddLineBreak();

                // null means the codes were not read and prints a placeholder, while an empty list
                // prints a count of 0 with no code lines. For example, two active codes print a
                // count of 2 followed by two red lines, each indented six spaces.
                if (vehicleQueryResult.activeDtcs == null)
                {
                    Paragraph activeTroubleCode = section.AddParagraph();
                    activeTroubleCode.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Active Trouble Codes (DTCs): [not read]");
                    activeTroubleCode.AddLineBreak();
                }
                else
                {
                    Paragraph activeTroubleCodeCount = section.AddParagraph();
                    activeTroubleCodeCount.AddFormattedText($"\u00A0\u00A0\u00A0\u00A0Active Trouble Codes (DTCs): {vehicleQueryResult.activeDtcs.Count}");
                    activeTroubleCodeCount.AddLineBreak();

                    foreach (string activeCode in vehicleQueryResult.activeDtcs)
                    {
                        Paragraph activeDtc = section.AddParagraph();
                        activeDtc.Format.Font.Color = Colors.Red;
                        activeDtc.AddFormattedText("\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0" + activeCode);
                        activeDtc.AddLineBreak();
                    }
                }

                // Pending codes follow the same null and count rules, but their code lines stay
                // black; the label calls them Passive.
                if (vehicleQueryResult.pendingDtcs == null)
                {
                    Paragraph pendingTroubleCode = section.AddParagraph();
                    pendingTroubleCode.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Passive Trouble Codes (DTCs): [not read]");
                    pendingTroubleCode.AddLineBreak();
                }
                else
                {
                    Paragraph pendingTroubleCodeCount = section.AddParagraph();
                    pendingTroubleCodeCount.AddFormattedText($"\u00A0\u00A0\u00A0\u00A0Passive Trouble Codes (DTCs): {vehicleQueryResult.pendingDtcs.Count}");
                    pendingTroubleCodeCount.AddLineBreak();

                    foreach (string pendingCode in vehicleQueryResult.pendingDtcs)
                    {
                        Paragraph pendingDtc = section.AddParagraph();
                        pendingDtc.AddFormattedText("\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0" + pendingCode);
                        pendingDtc.AddLineBreak();
                    }
                }

                // Permanent codes follow the same rules and are listed in red like active codes.
                if (vehicleQueryResult.permanentDtcs == null)
                {
                    Paragraph permanentTroubleCode = section.AddParagraph();
                    permanentTroubleCode.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Permanent Trouble Codes (DTCs): [not read]");
                    permanentTroubleCode.AddLineBreak();
                }
                else
                {
                    Paragraph permanentTroubleCodeCount = section.AddParagraph();
                    permanentTroubleCodeCount.AddFormattedText($"\u00A0\u00A0\u00A0\u00A0Permanent Trouble Codes (DTCs): {vehicleQueryResult.permanentDtcs.Count}");
                    permanentTroubleCodeCount.AddLineBreak();

                    foreach (string permanentCode in vehicleQueryResult.permanentDtcs)
                    {
                        Paragraph permanentDtc = section.AddParagraph();
                        permanentDtc.Format.Font.Color = Colors.Red;
                        permanentDtc.AddFormattedText("\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0" + permanentCode);
                        permanentDtc.AddLineBreak();
                    }
                }

                // Same blank-line-then-heading pattern as Diagnostics, opening the readiness
                // section.
                Paragraph s1Mon = section.AddParagraph();
                s1Mon.AddLineBreak();
                s1Mon.AddFormattedText("\u00A0\u00A0Monitors:");
                s1Mon.AddLineBreak();

                Paragraph dtcCountPara = section.AddParagraph();
                // dtcCount is its own value, not the sum of the lists above; any count above 0
                // turns the line red, so 0 prints black and 3 prints red.
                dtcCountPara.Format.Font.Color = vehicleQueryResult.dtcCount > 0 ? Colors.Red : Colors.Black;
                dtcCountPara.AddFormattedText($"\u00A0\u00A0\u00A0\u00A0DTC Count: {vehicleQueryResult.dtcCount}");
                dtcCountPara.AddLineBreak();

                Paragraph milStatus = section.AddParagraph();
                // Red when the MIL is on, black when it is off.
                milStatus.Format.Font.Color = vehicleQueryResult.mil ? Colors.Red : Colors.Black;
                milStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0MIL (Check Engine Light) Status: " + (vehicleQueryResult.mil ? "MIL ON" : "MIL OFF"));
                milStatus.AddLineBreak();

                Paragraph misfireStatus = section.AddParagraph();
                // s01Pid01 is read without a null check from here on, so a successful query must
                // supply it. These three monitors print for every vehicle; each is black when
                // complete and red when not.
                misfireStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.misfireTestComplete ? Colors.Black : Colors.Red;
                misfireStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Misfire Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.misfireTestComplete ? "Complete" : "Not Complete"));
                misfireStatus.AddLineBreak();

                Paragraph fuelSystemStatus = section.AddParagraph();
                fuelSystemStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.fuelSystemTestComplete ? Colors.Black : Colors.Red;
                fuelSystemStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Fuel System Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.fuelSystemTestComplete ? "Complete" : "Not Complete"));
                fuelSystemStatus.AddLineBreak();
                
                Paragraph componentsStatus = section.AddParagraph();
                componentsStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.componentsTestComplete ? Colors.Black : Colors.Red;
                componentsStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Comprehensive Component Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.componentsTestComplete ? "Complete" : "Not Complete"));
                componentsStatus.AddLineBreak();
                
                // isDiesel selects which monitor set is reported: this block for non-diesel
                // vehicles, the else block for diesel ones. Within either set a monitor is printed
                // only when its Available flag is true, so unsupported monitors are left out
                // rather than shown as incomplete.
                if (vehicleQueryResult.s01Pid01.isDiesel == false)
                {
                    if (vehicleQueryResult.s01Pid01.catalystTestAvailable)
                    {
                        Paragraph catalystStatus = section.AddParagraph();
                        catalystStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.catalystTestComplete ? Colors.Black : Colors.Red;
                        catalystStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Catalyst Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.catalystTestComplete ? "Complete" : "Not Complete"));
                        catalystStatus.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.heatedCatalystTestAvailable)
                    {
                        Paragraph heatedCatalystStatus = section.AddParagraph();
                        heatedCatalystStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.heatedCatalystTestComplete ? Colors.Black : Colors.Red;
                        heatedCatalystStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Heated Catalyst Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.heatedCatalystTestComplete ? "Complete" : "Not Complete"));
                        heatedCatalystStatus.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.evapSystemTestAvailable)
                    {
                        Paragraph evaporativeSystemStatus = section.AddParagraph();
                        evaporativeSystemStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.evapSystemTestComplete ? Colors.Black : Colors.Red;
                        evaporativeSystemStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Evaporative System Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.evapSystemTestComplete ? "Complete" : "Not Complete"));
                        evaporativeSystemStatus.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.secondaryAirSystemTestAvailable)
                    {
                        Paragraph secondaryAirSystemStatus = section.AddParagraph();
                        secondaryAirSystemStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.secondaryAirSystemTestComplete ? Colors.Black : Colors.Red;
                        secondaryAirSystemStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Secondary Air System Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.secondaryAirSystemTestComplete ? "Complete" : "Not Complete"));
                        secondaryAirSystemStatus.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.acRefrigerantTestAvailable)
                    {
                        Paragraph ACRefrigerantStatus = section.AddParagraph();
                        ACRefrigerantStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.acRefrigerantTestComplete ? Colors.Black : Colors.Red;
                        ACRefrigerantStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Gasoline Particulate Filter Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.acRefrigerantTestComplete ? "Complete" : "Not Complete"));
                        ACRefrigerantStatus.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.oxygenSensorTestAvailable)
                    {
                        Paragraph oxygenSensorStatus = section.AddParagraph();
                        oxygenSensorStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.oxygenSensorTestComplete ? Colors.Black : Colors.Red;
                        oxygenSensorStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Oxygen Sensor Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.oxygenSensorTestComplete ? "Complete" : "Not Complete"));
                        oxygenSensorStatus.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.oxygenSensorHeaterTestAvailable)
                    {
                        Paragraph oxygenSensorHeaterStatus = section.AddParagraph();
                        oxygenSensorHeaterStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.oxygenSensorHeaterTestComplete ? Colors.Black : Colors.Red;
                        oxygenSensorHeaterStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Oxygen Sensor Heater Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.oxygenSensorHeaterTestComplete ? "Complete" : "Not Complete"));
                        oxygenSensorHeaterStatus.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.egrSystemTestAvailable)
                    {
                        Paragraph EGRSystemStatus = section.AddParagraph();
                        EGRSystemStatus.Format.Font.Color = vehicleQueryResult.s01Pid01.egrSystemTestComplete ? Colors.Black : Colors.Red;
                        EGRSystemStatus.AddFormattedText("\u00A0\u00A0\u00A0\u00A0EGR and/or VVT System Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.egrSystemTestComplete ? "Complete" : "Not Complete"));
                        EGRSystemStatus.AddLineBreak();
                    }
                }
                else
                {
                    // Diesel monitor set, using the same available-then-complete pattern as the
                    // block above.
                    if (vehicleQueryResult.s01Pid01.nmhcCatalystTestAvailable)
                    {
                        Paragraph NMHCCatalyst = section.AddParagraph();
                        NMHCCatalyst.Format.Font.Color = vehicleQueryResult.s01Pid01.nmhcCatalystTestComplete ? Colors.Black : Colors.Red;
                        NMHCCatalyst.AddFormattedText("\u00A0\u00A0\u00A0\u00A0NMHC Catalyst Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.nmhcCatalystTestComplete ? "Complete" : "Not Complete"));
                        NMHCCatalyst.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.noxScrMonitorTestAvailable)
                    {
                        Paragraph NOXSCR = section.AddParagraph();
                        NOXSCR.Format.Font.Color = vehicleQueryResult.s01Pid01.noxScrMonitorTestComplete ? Colors.Black : Colors.Red;
                        NOXSCR.AddFormattedText("\u00A0\u00A0\u00A0\u00A0NOx/SCR Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.noxScrMonitorTestComplete ? "Complete" : "Not Complete"));
                        NOXSCR.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.boostPressureTestAvailable)
                    {
                        Paragraph boostPressure = section.AddParagraph();
                        boostPressure.Format.Font.Color = vehicleQueryResult.s01Pid01.boostPressureTestComplete ? Colors.Black : Colors.Red;
                        boostPressure.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Boost Pressure Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.boostPressureTestComplete ? "Complete" : "Not Complete"));
                        boostPressure.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.exhaustGasSensorTestAvailable)
                    {
                        Paragraph exhaustGasSensor = section.AddParagraph();
                        exhaustGasSensor.Format.Font.Color = vehicleQueryResult.s01Pid01.exhaustGasSensorTestComplete ? Colors.Black : Colors.Red;
                        exhaustGasSensor.AddFormattedText("\u00A0\u00A0\u00A0\u00A0Exhaust Gas Sensor Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.exhaustGasSensorTestComplete ? "Complete" : "Not Complete"));
                        exhaustGasSensor.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.pmFilterMonitoringTestAvailable)
                    {
                        Paragraph PMFilterMonitoring = section.AddParagraph();
                        PMFilterMonitoring.Format.Font.Color = vehicleQueryResult.s01Pid01.pmFilterMonitoringTestComplete ? Colors.Black : Colors.Red;
                        PMFilterMonitoring.AddFormattedText("\u00A0\u00A0\u00A0\u00A0PM Filter Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.pmFilterMonitoringTestComplete ? "Complete" : "Not Complete"));
                        PMFilterMonitoring.AddLineBreak();
                    }
                    if (vehicleQueryResult.s01Pid01.egrVvtSystemTestAvailable)
                    {
                        Paragraph EGRSystem = section.AddParagraph();
                        EGRSystem.Format.Font.Color = vehicleQueryResult.s01Pid01.egrVvtSystemTestComplete ? Colors.Black : Colors.Red;
                        EGRSystem.AddFormattedText("\u00A0\u00A0\u00A0\u00A0EGR And/Or VVTSystem Monitoring Ready Status: " + (vehicleQueryResult.s01Pid01.egrVvtSystemTestComplete ? "Complete" : "Not Complete"));
                        EGRSystem.AddLineBreak();
                    }
                }
            }
            // Create a renderer for PDF
            PdfDocumentRenderer renderer = new PdfDocumentRenderer();
            renderer.Document = document;
            // RenderDocument lays out the pages; Save below then writes them as PDF.
            renderer.RenderDocument();


            // A new in-memory stream replaces memStream on each call.
            memStream = new System.IO.MemoryStream();
            // false leaves the stream open so the constructor can still pass it to
            // PdfDocument.Load.
            renderer.Save(memStream, false);
        }

        /// <summary>
        /// Disposes the designer container when one exists; base.Dispose then releases the form and
        /// its child controls, including pdfViewer1.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the viewer while layout is suspended. Anchoring on all four sides
        /// makes it resize with the form, which opens maximized, topmost and centred.
        /// ResumeLayout(false) applies the settings without forcing an immediate layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            pdfViewer1 = new PdfViewer();
            SuspendLayout();
            // 
            // pdfViewer1
            // 
            pdfViewer1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pdfViewer1.Location = new Point(14, 13);
            pdfViewer1.Margin = new Padding(4, 3, 4, 3);
            pdfViewer1.Name = "pdfViewer1";
            pdfViewer1.Size = new Size(803, 447);
            pdfViewer1.TabIndex = 0;
            // 
            // PrintResults
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(830, 472);
            Controls.Add(pdfViewer1);
            Name = "PrintResults";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "PrintResults";
            TopMost = true;
            WindowState = FormWindowState.Maximized;
            ResumeLayout(false);
        }
    }
}
